namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// Event ids written to the Windows event log.
    /// </summary>
    public enum WindowsEventCodes
    {
        /// <summary>
        /// These ids are written into the event log, so renumbering one changes what readers of the
        /// log filter on.
        /// </summary>
        SECURITY_WARNING = 1001,
        CONFIGURATION_SIGNATIRE_VALIDATION_FAILED = 1002,
        CONFIGURATION_FILE_TAMPERED = 1003,
        CONFIGURATION_FILE_UNAVAILABLE = 1004,
        REPLACE_CONFIG_ERROR = 1005,
        JSON_GENERATION_FAILURE = 1010,
        JSON_UPLOAD_FAILURE = 1011,
        JSON_UPLOAD_SKIPPED = 1012,
        GRAPHICS_INFO_JSON = 1020,
        LogSearchForProviderErrors = 1030,
        FilterProvidersCatchErrors = 1031,
        ProviderTerminatedDueToMissingFrequencyInConfigurationFile = 1032,
        UNRESOLVED_RESOURCE = 1901,
        UNHANDLED_EXCEPTION_UNKOWN = 1900
    }
}
