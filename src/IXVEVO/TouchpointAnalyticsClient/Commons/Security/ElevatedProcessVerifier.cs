using System.Diagnostics;
using System.Security.Principal;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Security
{
    public static class ElevatedProcessVerifier
    {
        /// <summary>
        /// True when the process runs with administrator rights (SYSTEM included).
        /// </summary>
        public static bool IsProcessElevated(Process process)
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
