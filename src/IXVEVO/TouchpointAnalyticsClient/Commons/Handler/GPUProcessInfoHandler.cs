using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.Diagnostics;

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
                if (ProcessUtils.GetParentProcessId(process.Id) == parentId)
                    process.Kill();
            }
        }

        public void KillAllGpuProcess()
        {
            foreach (Process process in Process.GetProcessesByName(GPU_PROCESS_NAME))
                process.Kill();
        }
    }
}
