namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    /// <summary>
    /// What the cloud tells the client to do, in its answer to authentication.
    /// </summary>
    public enum ControlInterventionLevel
    {
        NoIntervention,
        TRANSMISSION_DISABLED,
        APP_DISABLED,
        REMOVE_CLIENT
    }
}
