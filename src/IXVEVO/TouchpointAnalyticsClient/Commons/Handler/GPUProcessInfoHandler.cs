using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Diagnostics;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Ends the GPU helper processes that gather the graphics information.
    /// </summary>
    public class GPUProcessInfoHandler
    {
        public const string GPU_PROCESS_NAME = "TouchpointGpuInfo";

        /// <summary>
        /// Ends only the GPU helper processes the given process started.
        /// </summary>
        public void KillGpuProcessByParentId(int parentId)
        {
            foreach (Process process in Process.GetProcessesByName(GPU_PROCESS_NAME))
            {
                if (GetParentId(process) == parentId)
                    process.Kill();
            }
        }

        public void KillAllGpuProcess()
        {
            foreach (Process process in Process.GetProcessesByName(GPU_PROCESS_NAME))
                process.Kill();
        }

        private static int GetParentId(Process process)
        {
            int parentId = Convert.ToInt32(WmiUtils.GetSingleWmiValue<uint>(
                "root\\cimv2:Win32_Process WHERE ProcessId=" + process.Id, "ParentProcessId"));
            // Without WMI (Mono on Linux) the parent is the second field after the name in /proc/<pid>/stat.
            string stat = "/proc/" + process.Id + "/stat";
            if (parentId == 0 && File.Exists(stat))
            {
                string text = File.ReadAllText(stat);
                parentId = int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            return parentId;
        }
    }
}
