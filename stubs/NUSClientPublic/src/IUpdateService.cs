// Stand-in for the probe cache service client library (NUSClientPublic), which is not available.
using System.Collections.Generic;

namespace NUSClientPublic
{
    /// <summary>
    /// The probe cache service as the file cache service agent calls it.
    /// </summary>
    public interface IUpdateService
    {
        void Hello();
        void Submit(string uuid, string url, string filename, string name, string sizeNeededInBytes, string kbs, string version, string architecture, string language, bool recache);
        Dictionary<string, string> DownloadInfo(string uuid);
        DownloadStatus Download(string uuid, string location, string filename, long fileSize, string checksum, ref string destination);
    }
}
