using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    /// <summary>
    /// Protects data at rest with the machine's data protection key, so only this machine can read it.
    /// </summary>
    public static class CryptoUtils
    {
        private static byte[] _entropy;

        public static void InitEnigmaAlgorithm()
        {
            // Two threads racing here both assign equal bytes. Changing this text makes every
            // value protected earlier fail to unprotect.
            if (_entropy == null)
                _entropy = Encoding.UTF8.GetBytes("IXVEVO Touchpoint Analytics Client");
        }

        public static string EncryptString(string plainText)
        {
            InitEnigmaAlgorithm();
            // LocalMachine scope lets any account on this machine unprotect the data, and no other
            // machine can. The result is Base64 so it can be stored as text.
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), _entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        public static string DecryptString(string encryptedText)
        {
            InitEnigmaAlgorithm();
            // Throws if the text is not Base64 or was protected on another machine or with other
            // entropy.
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encryptedText), _entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
