using System.Security.Cryptography;

namespace com.branovik.agent.module.tunnel_common.encryption
{
    /// <summary>
    /// The encryption of one tunnel: its AES key is the SHA-256 of the agreed key's bytes.
    /// </summary>
    public class Encryption
    {
        public Encryption(byte[] key)
        {
            TunnelDataEncryptor = new TunnelDataEncryptor(SHA256.HashData(key));
        }

        public TunnelDataEncryptor TunnelDataEncryptor { get; private set; }
    }
}
