using System;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class GeoHelper
    {
        /// <summary>
        /// The machine's two-letter country code, e.g. "US"; null when the region is unknown.
        /// </summary>
        public static string GetCountryCode()
        {
            try
            {
                string code = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                return code == "IV" ? null : code; // the invariant region: none is set
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
