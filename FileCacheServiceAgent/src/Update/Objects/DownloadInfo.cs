/*
 * Holds what is needed to fetch one file: identifier, remote identifier, source URL, and expected
 * size and KB values kept as text. It also carries a mutable attempt counter and a flag for
 * recaching in the probe cache service.
 */
using System;

namespace FileCacheServiceAgent.Update.Objects
{
    public class DownloadInfo
    {
        private ulong _downloadAttempt;

        /// <summary>
        /// This short form sets RemoteUUID to empty and RecacheInProxyCacheService to false.
        /// </summary>
        public DownloadInfo(string uuid, string url, string sizeNeededInBytes, string kbs) : this(uuid, url, sizeNeededInBytes, kbs, string.Empty, false)
        {
        }

        public DownloadInfo(string uuid, string url, string sizeNeededInBytes, string kbs, string remoteUuid, bool recacheInProxyCacheService)
        {
            UUID = uuid;
            URL = url;
            SizeNeededInBytes = sizeNeededInBytes;
            KBs = kbs;
            _downloadAttempt = 0;
            RemoteUUID = remoteUuid;
            RecacheInProxyCacheService = recacheInProxyCacheService;
        }

        public string UUID { get; }
        public string RemoteUUID { get; }
        public string URL { get; }
        public string KBs { get; }
        /// <summary>
        /// Kept as a string; Utility.VerifyFileIntegrity parses it with long.Parse when checking a
        /// downloaded file.
        /// </summary>
        public string SizeNeededInBytes { get; }
        public bool RecacheInProxyCacheService { get; set; }

        public ulong DownloadAttempt
        {
            get { return _downloadAttempt; }
            set
            {
                try
                {
                    _downloadAttempt = value;
                }
                catch (Exception e)
                {
                    _downloadAttempt = 0;
                }
            }
        }
    } 
}
