using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public class GraphicsManufacturerHelper : IGraphicsManufactureFileInfo
    {
        public override string ToString() => throw new NotImplementedException();
        public void DeleteFile() => throw new NotImplementedException();
    }
}
