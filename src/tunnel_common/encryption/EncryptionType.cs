namespace com.branovik.agent.module.tunnel_common.encryption
{
    /// <summary>
    /// The kind of encryption a tunnel asks for (the UDP tunnel uses 2: AES with the answer's key).
    /// </summary>
    public class EncryptionType
    {
        public EncryptionType(int type)
        {
            Type = type;
        }

        public int Type { get; private set; }
    }
}
