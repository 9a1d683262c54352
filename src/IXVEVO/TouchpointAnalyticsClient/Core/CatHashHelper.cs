/*
 * Computes a file's catalog hash through a native call, keeps it in ActualFileHash, and reports
 * whether it equals the expected hash held in the pair's Value; the Key is not used.
 */
using FusionManagedWrapper;
using log4net;
using System.Collections.Generic;
using System.Text;

namespace IXVEVO.TouchpointAnalyticsClient.Core
{
    class CatHashHelper
    {
        internal static string ActualFileHash { get; private set; }

        internal static bool Validate(KeyValuePair<string, string> fileHash, string fullPath)
        {
            StringBuilder hashResult = new StringBuilder(65);
            NativeCatalogHashMethods.CalculateCatalogHash(fullPath, hashResult, 65);
            ActualFileHash = hashResult.ToString();
            return hashResult.ToString() == fileHash.Value;
        }
    }
}
