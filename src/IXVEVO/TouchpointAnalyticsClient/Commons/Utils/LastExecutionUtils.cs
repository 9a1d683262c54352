using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class LastExecutionUtils
    {
        public int NrProvidersImpacted => throw new NotImplementedException();
        public bool ShouldRefresh(string providerName, string frequency) => throw new NotImplementedException();
        public bool ShouldExecute(string providerName, string frequency) => throw new NotImplementedException();
        public void FinishedProviderRefresh(Provider provider) => throw new NotImplementedException();
        public void FinishedProviderRun(Provider provider) => throw new NotImplementedException();
        public void FinishedProviderRun(Provider provider, DateTime when) => throw new NotImplementedException();
        public DateTime? LastExecutionFromProvider(string providerName) => throw new NotImplementedException();
        public void SaveExecutedProviders() => throw new NotImplementedException();
    }
}
