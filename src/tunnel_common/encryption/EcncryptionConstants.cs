using System;
using System.Security.Cryptography;

namespace com.branovik.agent.module.tunnel_common.encryption
{
    public class EcncryptionConstants
    {
        /// <summary>
        /// A fresh key for a tunnel's offer: 32 random bytes as hexadecimal text.
        /// </summary>
        public static string generateRandomKey()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        }
    }
}
