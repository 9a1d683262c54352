using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public class GPUProcessInfoHandler
    {
        public void KillGpuProcessByParentId(int parentId) => throw new NotImplementedException();
        public void KillAllGpuProcess() => throw new NotImplementedException();
    }
}
