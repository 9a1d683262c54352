using IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud
{
    public class CloudUploaderHandler
    {
        public ControlInterventionLevel Authenticate() => throw new NotImplementedException();
        public void Process(List<FileInfo> files, bool farewell) => throw new NotImplementedException();
        public FileInfo SaveToDisk(string json, string dataClassName, bool farewell) => throw new NotImplementedException();
        public bool FarewellUpload(FileInfo file, bool keepFile) => throw new NotImplementedException();
    }
}
