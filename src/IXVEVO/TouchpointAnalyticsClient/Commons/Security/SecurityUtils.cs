using log4net;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class SecurityUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SecurityUtils));

        /// <summary>
        /// True only when the file carries an Authenticode signature whose certificate hashes
        /// (SHA-512, Base64) to the expected value. An unsigned file fails.
        /// </summary>
        public static bool VerifyFileSignature(FileInfo file, string expectedCertificateHash)
        {
            try
            {
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(file.FullName);
                using (var sha = SHA512.Create())
                    return Convert.ToBase64String(sha.ComputeHash(certificate.GetRawCertData())) == expectedCertificateHash;
            }
            catch (Exception e)
            {
                LOG.Warn("Signature check failed for " + file.FullName + ": " + e.Message);
                return false;
            }
        }
    }
}
