using System.Collections.Generic;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Update side of the File Cache Service Agent: submits files to cache and fetches cached files.
    /// </summary>
    public interface IUpdateService
    {
        void Hello();
        void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache, bool isPatchFile);
        void Submit(string uuid, string url, bool recache, bool isPatchFile);
        List<string> ListAllUpdates();
        Dictionary<string, string> DownloadInfo(string uuid);
        Dictionary<string, string> DownloadInfoByURL(string URL);
        /// <summary>
        /// Copies the cached file into the folder destination; destination becomes the file's full path.
        /// </summary>
        DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination);
        DownloadStatus Download(string uuid, string location, string filename, long fileSize, ref string destination);
    }
}
