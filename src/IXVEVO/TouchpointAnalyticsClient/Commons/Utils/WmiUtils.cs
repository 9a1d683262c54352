using log4net;
using System;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class WmiUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WmiUtils));

        /// <summary>
        /// Reads one property of the first instance of a class, named "namespace:class"; the
        /// type's default when WMI has no such value or cannot be reached.
        /// </summary>
        public static T GetSingleWmiValue<T>(string namespaceAndClass, string property)
        {
            try
            {
                string[] parts = namespaceAndClass.Split(':');
                using (var searcher = new ManagementObjectSearcher(parts[0], "SELECT " + property + " FROM " + parts[1]))
                {
                    foreach (ManagementBaseObject instance in searcher.Get())
                        return (T)Convert.ChangeType(instance[property], typeof(T));
                }
            }
            catch (Exception e)
            {
                LOG.Debug("WMI query " + namespaceAndClass + "." + property + " failed: " + e.Message);
            }
            return default(T);
        }
    }
}
