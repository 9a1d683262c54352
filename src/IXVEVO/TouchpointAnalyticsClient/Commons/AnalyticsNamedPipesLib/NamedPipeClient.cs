using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsNamedPipesLib
{
    public class NamedPipeClient : AbstractConnectionService
    {
        public NamedPipeClient(string pipeName, bool autoReconnect) => throw new NotImplementedException();
        public string PipeName => throw new NotImplementedException();
        public bool IsConnected => throw new NotImplementedException();
        public override void Start() => throw new NotImplementedException();
        public override void SendMessage(string message) => throw new NotImplementedException();
    }
}
