using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    public class ProviderRunner
    {
        public ProviderRunner(DefaultProviderLoader loader) => throw new NotImplementedException();
        public IUnitTransformer UnitTransformer { get; set; }
        public int MaxConcurrentProviders { get; set; }
        public int MaxHistoryFileSize { get; set; }
        public List<FileInfo> Run() => throw new NotImplementedException();
    }
}
