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
                return RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
