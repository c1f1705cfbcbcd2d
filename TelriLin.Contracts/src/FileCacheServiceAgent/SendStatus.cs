namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// State of a message given to the send service. Finished and PermanentlyFailed are the
    /// final outcomes; Queued is a message the service no longer holds.
    /// </summary>
    public enum SendStatus
    {
        Pending,
        InProgress,
        FailedWaitingForRetry,
        NotFound,
        SIP_SEND_SUCCESS,
        SIP_SEND_FAIL,

        Finished = SIP_SEND_SUCCESS,
        PermanentlyFailed = SIP_SEND_FAIL,
        Queued = NotFound,
    }
}
