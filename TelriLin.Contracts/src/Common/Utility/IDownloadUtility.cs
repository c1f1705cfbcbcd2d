/*
 * Contract for downloading to a local file by URL or by identifier, submitting to a cache and
 * checking completion, with DownloadStatus results.
 */
using TelriLin.Contracts.FileCacheServiceAgent;

namespace TelriLin.Contracts.Common.Utility
{
    public interface IDownloadUtility
    {
        DownloadStatus DownloadByURL(string url, string localFile);
        DownloadStatus DownloadByURL(string uuid, string url, string localFile);
        DownloadStatus DownloadByUUID(string uuid, string localFile);
        void SubmitToCache(string uuid, string url, bool recache);
        bool IsDownloadCompleted(string uuid);
    }
}
