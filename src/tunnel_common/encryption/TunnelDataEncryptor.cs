using System.Security.Cryptography;
using System.Text;
using com.branovik.agent.module.tunnel_common.session;

namespace com.branovik.agent.module.tunnel_common.encryption
{
    /// <summary>
    /// Encrypts and decrypts a packet's buffer with AES-GCM. The encrypted buffer is nonce (12),
    /// tag (16), then the cipher text; the method, sequence and session id are authenticated with
    /// it, so a packet made with another key, or changed on the way, is refused
    /// (CryptographicException).
    /// </summary>
    public class TunnelDataEncryptor
    {
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;

        private readonly byte[] key;

        public TunnelDataEncryptor(byte[] key)
        {
            this.key = key;
        }

        public void encryptMessage(TunnelData tunnelData, EncryptionType encryptionType)
        {
            byte[] plain = new byte[tunnelData.Buffer.Length];
            System.Buffer.BlockCopy(tunnelData.Buffer, 0, plain, 0, plain.Length);
            byte[] result = new byte[NONCE_SIZE + TAG_SIZE + plain.Length];
            RandomNumberGenerator.Fill(new System.Span<byte>(result, 0, NONCE_SIZE));
            using (AesGcm aes = new AesGcm(key, TAG_SIZE))
            {
                aes.Encrypt(new System.Span<byte>(result, 0, NONCE_SIZE), plain,
                    new System.Span<byte>(result, NONCE_SIZE + TAG_SIZE, plain.Length),
                    new System.Span<byte>(result, NONCE_SIZE, TAG_SIZE), header(tunnelData));
            }
            tunnelData.Buffer = SupportClass.ToSByteArray(result);
        }

        public void decryptMessage(TunnelData tunnelData, EncryptionType encryptionType)
        {
            byte[] data = new byte[tunnelData.Buffer.Length];
            System.Buffer.BlockCopy(tunnelData.Buffer, 0, data, 0, data.Length);
            if (data.Length < NONCE_SIZE + TAG_SIZE)
                throw new CryptographicException("Encrypted buffer is too short");
            byte[] plain = new byte[data.Length - NONCE_SIZE - TAG_SIZE];
            using (AesGcm aes = new AesGcm(key, TAG_SIZE))
            {
                aes.Decrypt(new System.ReadOnlySpan<byte>(data, 0, NONCE_SIZE),
                    new System.ReadOnlySpan<byte>(data, NONCE_SIZE + TAG_SIZE, plain.Length),
                    new System.ReadOnlySpan<byte>(data, NONCE_SIZE, TAG_SIZE), plain, header(tunnelData));
            }
            tunnelData.Buffer = SupportClass.ToSByteArray(plain);
        }

        private static byte[] header(TunnelData tunnelData)
        {
            return Encoding.UTF8.GetBytes(tunnelData.Method + ":" + tunnelData.Sequence + ":" + tunnelData.CompleteSessionUUID);
        }
    }
}
