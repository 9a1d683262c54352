using System.IO;
using System.Reflection;
using System.Security;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// The certificate hash of the vendor's signing key, the same the executable is checked against.
        /// </summary>
        internal const string VENDOR_CERTIFICATE_HASH = "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==";

        /// <summary>
        /// Loads an assembly only when the vendor signed it; otherwise throws SecurityException.
        /// </summary>
        public static Assembly LoadHPSignedFrom(string path)
        {
            if (!SecurityUtils.VerifyFileSignature(new FileInfo(path), VENDOR_CERTIFICATE_HASH))
                throw new SecurityException("Assembly is not signed by the vendor: " + path);
            return Assembly.LoadFrom(path);
        }
    }
}
