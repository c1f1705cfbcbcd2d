namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// The state of the service that the remote update object checks before each call.
    /// </summary>
    public interface IPublicAdministrationObserver
    {
        bool IsCachingEnabled();
        bool IsCachingRelocationInProgress();
        bool IsNeededFilesUpdateInProgress();
        bool IsCacheLocationNotPresent();
    }
}
