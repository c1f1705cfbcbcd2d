using System.Collections.Generic;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Client side of the File Cache Service Agent's update service.
    /// </summary>
    public interface IUpdateService
    {
        void Hello();
        void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache, bool isPatchFile);
        void Submit(string uuid, string url, bool recache, bool isPatchFile);
        List<string> ListAllUpdates();
        Dictionary<string, string> DownloadInfo(string uuid);
        Dictionary<string, string> DownloadInfoByURL(string URL);
        DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination);
        DownloadStatus Download(string uuid, string location, string filename, long fileSize, ref string destination);
    }
}
