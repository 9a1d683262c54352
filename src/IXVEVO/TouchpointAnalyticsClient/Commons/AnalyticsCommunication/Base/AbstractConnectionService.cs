using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    public delegate string MessageReceivedHandler(AbstractConnectionService connection, string message);
    public delegate void DisconnectedHandler(AbstractConnectionService connection);

    public abstract class AbstractConnectionService
    {
        public event MessageReceivedHandler MessageReceived;
        public event DisconnectedHandler DisconnectedEvent;
        public abstract void Start();
        public abstract void SendMessage(string message);
    }
}
