using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// What the service attaches behind its remote update object.
    /// </summary>
    public interface IUpdateObserver
    {
        BlockingCollection<SubmissionInfo> SubmissionQueue { get; }
        List<string> ListAllUpdates();
        Dictionary<string, string> UploadInfo(string uuid);
        Dictionary<string, string> UploadInfoByURL(string URL);
    }
}
