namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Base of the read-only facade over the client's settings.
    /// </summary>
    public class BaseTouchpointAnalyticsClientProperties
    {
    }
}
