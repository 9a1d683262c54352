namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// Codes written with a crash log; they match the executable's exit codes.
    /// </summary>
    public enum ExitCodes
    {
        INVALID_ASSEMBLY = 99,
        UNHANDLED_EXCEPTION = 900,
        UNRESOLVED_RESOURCE = 901
    }
}
