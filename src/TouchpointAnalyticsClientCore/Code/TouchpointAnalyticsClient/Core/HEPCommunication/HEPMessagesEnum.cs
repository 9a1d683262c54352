/*
 * Lists message kinds: acknowledgement, error, suspend, resume and connection.
 */
namespace TouchpointAnalyticsClientCore.Code.TouchpointAnalyticsClient.Core.HEPCommunication
{
    public enum HEPMessagesEnum
    {
        ACK,
        Error,
        Suspend,
        Resume,
        Connection
    };
}
