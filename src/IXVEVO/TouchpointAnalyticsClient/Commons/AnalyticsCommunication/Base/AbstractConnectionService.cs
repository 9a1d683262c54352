using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base
{
    public delegate string MessageReceivedHandler(AbstractConnectionService connection, string message);
    public delegate void DisconnectedHandler(AbstractConnectionService connection);

    /// <summary>
    /// A connection that raises MessageReceived for each message the other end sends and
    /// DisconnectedEvent when the other end goes away.
    /// </summary>
    public abstract class AbstractConnectionService
    {
        public event MessageReceivedHandler MessageReceived;
        public event DisconnectedHandler DisconnectedEvent;
        public abstract void Start();
        public abstract void SendMessage(string message);

        protected string OnMessageReceived(string message) => MessageReceived?.Invoke(this, message);

        protected void OnDisconnected() => DisconnectedEvent?.Invoke(this);
    }
}
