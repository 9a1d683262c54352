using System;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class ProcessUtils
    {
        /// <summary>
        /// The process that started this one; null when it has ended or cannot be found.
        /// </summary>
        public static Process GetParentProcess()
        {
            try
            {
                int parentId = Convert.ToInt32(WmiUtils.GetSingleWmiValue<uint>(
                    "root\\cimv2:Win32_Process WHERE ProcessId=" + Process.GetCurrentProcess().Id, "ParentProcessId"));
                return parentId == 0 ? null : Process.GetProcessById(parentId);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
