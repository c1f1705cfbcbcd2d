/*
 * Declares the operations that update code calls on a remote file: change detection, HEAD requests
 * returning response headers, and integrity checks of a downloaded file against its DownloadInfo.
 */
using System.Net;
using FileCacheServiceAgent.Update.Objects;
using TelriLin.Contracts.Logging;

namespace FileCacheServiceAgent.Update
{
    using System.Net;
    using FileCacheServiceAgent.Update.Downloaders;

    public interface IUtility
    {
        bool FileHasChangedSinceLastDownload(Objects.Update update, IMspLog _log);
        WebHeaderCollection TestHEADWithAllProxyTypes(string uriString, int retry, IMspLog _log);
        /// <summary>
        /// Same as the overload above, plus a sleepBetweenRequests value.
        /// </summary>
        WebHeaderCollection TestHEADWithAllProxyTypes(string uriString, int retry, int sleepBetweenRequests, IMspLog _log);
        WebHeaderCollection TestHEAD(Utility.ProxyType proxyType, string uriString, int retry, IMspLog log);
        bool VerifyFileIntegrity(DownloadInfo di, string downloadFileName, IMspLog _log);
    }

}
