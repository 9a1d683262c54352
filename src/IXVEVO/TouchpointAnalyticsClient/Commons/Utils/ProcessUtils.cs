using System;
using System.Diagnostics;
using System.IO;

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
                int parentId = GetParentProcessId(Process.GetCurrentProcess().Id);
                return parentId == 0 ? null : Process.GetProcessById(parentId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The id of the process that started the given one; 0 when unknown.
        /// </summary>
        internal static int GetParentProcessId(int processId)
        {
            int parentId = Convert.ToInt32(WmiUtils.GetSingleWmiValue<uint>(
                "root\\cimv2:Win32_Process WHERE ProcessId=" + processId, "ParentProcessId"));
            // Without WMI (Mono on Linux) the parent is the second field after the name in /proc/<pid>/stat.
            string stat = "/proc/" + processId + "/stat";
            if (parentId == 0 && File.Exists(stat))
            {
                string text = File.ReadAllText(stat);
                parentId = int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            return parentId;
        }
    }
}
