// Stand-in for the probe cache service client library (NUSClientPublic), which is not available.
namespace NUSClientPublic
{
    /// <summary>
    /// Result of a download from the probe cache service.
    /// </summary>
    public enum DownloadStatus
    {
        E_SUCCEED,
        E_FILESYSTEM_ERROR,
        E_CACHE_MISS,
        E_HASH_CHECK_FAILED_ERROR,
        E_SERVICE_ERROR,
    }
}
