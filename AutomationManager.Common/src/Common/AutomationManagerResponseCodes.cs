namespace AutomationManager.Common
{
    /// <summary>
    /// Result codes as AMX reads them from the engine's responses; the values are those of the
    /// engine's ResultCodes.
    /// </summary>
    public enum AutomationManagerResponseCodes
    {
        Success = 0,
        AutomationManagerPolicyInstanceNotFound = 2,
        AutomationManagerPolicyInstanceNotRunning = 5
    }

    /// <summary>
    /// Policy status as AMX reads it; the values are those of the engine's PolicyStatus, where
    /// every finished run ends as Success.
    /// </summary>
    public enum PolicyStatus
    {
        PolicyStatus_Unknown = 0,
        PolicyStatus_Finished = 3
    }
}
