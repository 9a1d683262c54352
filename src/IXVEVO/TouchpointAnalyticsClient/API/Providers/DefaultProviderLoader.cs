using IXVEVO.TouchpointAnalyticsClient.Commons;
using System;
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    public class DefaultProviderLoader
    {
        protected virtual List<Provider> InternalLoadClasses() => throw new NotImplementedException();
    }
}
