namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Facts about the running process, set once at start.
    /// </summary>
    public class TouchpointAnalyticsClientContext
    {
        public static TouchpointAnalyticsClientContext Instance { get; } = new TouchpointAnalyticsClientContext();

        public bool Elevated { get; set; }
    }
}
