/*
 * Fetches files through an update service that first caches a file and then copies it to a local
 * path. DownloadUtilityConfig reads its settings from appSettings once, on first access, and
 * GetRetryPolicy takes its timeout from there. DownloadByURL submits a URL under a UUID, polls
 * DownloadInfo through the retry policy until the entry reports present or failed, then downloads
 * using the cached location and size from that dictionary; DownloadByUUID does the same for an
 * entry already submitted. Both download methods turn exceptions into a failed DownloadStatus
 * instead of throwing.
 */
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using Polly;
using Polly.Timeout;
using Polly.Wrap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// Settings are read once, in the static constructor, the first time any member is touched; the
    /// public setters let code replace them afterwards.
    /// </summary>
    internal static class DownloadUtilityConfig
    {
        public static int FileDownloadTimeoutMinutes { get; set; }
        public static System.Net.IPAddress FileCacheServiceAgentIp { get; set; }
        public static int FileCacheServiceAgentPort { get; set; }

        static DownloadUtilityConfig()
        {
            ReadConfigurationFromAppConfig();
        }

        private static void ReadConfigurationFromAppConfig()
        {
            FileDownloadTimeoutMinutes = GetSettingValue("DownloadUtility.FileDownloadTimeoutMinutes", 10);
            FileCacheServiceAgentIp = GetSettingValue("DownloadUtility.FileCacheServiceAgentIp", System.Net.IPAddress.Loopback);
            FileCacheServiceAgentPort = GetSettingValue("DownloadUtility.FileCacheServiceAgentPort", 15000);
        }

        /// <summary>
        /// A missing, empty or non-integer value keeps the default; e.g. abc for the timeout key
        /// gives 10.
        /// </summary>
        private static int GetSettingValue(string appSettingsKey, int defaultValue)
        {
            var value = defaultValue;
            var strVal = System.Configuration.ConfigurationManager.AppSettings[appSettingsKey];
            if (!string.IsNullOrEmpty(strVal))
            {
                if (int.TryParse(strVal, out var intVal))
                {
                    value = intVal;
                }
            }
            return value;
        }

        /// <summary>
        /// Same fallback rule for addresses: an unparsable value keeps the default loopback
        /// address.
        /// </summary>
        private static System.Net.IPAddress GetSettingValue(string appSettingsKey, System.Net.IPAddress defaultValue)
        {
            var value = defaultValue;
            var strVal = System.Configuration.ConfigurationManager.AppSettings[appSettingsKey];
            if (!string.IsNullOrEmpty(strVal))
            {
                if (System.Net.IPAddress.TryParse(strVal, out var ipAddressVal))
                {
                    value = ipAddressVal;
                }
            }
            return value;
        }
    }

    public class DownloadUtility : IDownloadUtility
    {
        private IMspLog _logger;
        private IUpdateService _updateService;

        private const string FullClassName = "TelriLin.Common.Utility.DownloadUtility";

        public DownloadUtility(IMspLogT<MspLogTypeDownloadUtility> logger, IUpdateService updateService)
        {
            _logger = logger;
            _updateService = updateService;
        }

        /// <summary>
        /// Submits under a newly generated UUID on each call, even for a URL given before.
        /// </summary>
        public DownloadStatus DownloadByURL(string url, string localFile)
        {
            return DownloadByURL(Guid.NewGuid().ToString(), url, localFile);
        }

        public DownloadStatus DownloadByURL(string uuid, string url, string localFile)
        {
            _logger.Debug("Enter >>> " + FullClassName + ".DownloadByURL(uuid = " + uuid + ", url = " + url + ", localFile = " + localFile + ")");

            DownloadStatus downloadStatus;

            try
            {
                _logger.Debug("Connecting to update service...");
                _logger.Debug("Submitting file (" + uuid + ", " + url + ")...");
                // Must come before the DownloadInfo polling, which looks the entry up by this
                // UUID.
                _updateService.Submit(uuid, url, false, false);

                _logger.Debug("Downloading file info (" + url + ")...");
                // Blocks, polling until the entry reports present or failed, or until the timeout
                // policy gives up with TimeoutRejectedException.
                Dictionary<string, string> downloadInfo = GetRetryPolicy().Execute(() => _updateService.DownloadInfo(uuid));

                // A failed cache entry becomes an exception so the general catch below reports
                // FAILED_WITH_FILENOTFOUND.
                if (downloadInfo.ContainsKey("downloadFailed") && downloadInfo["downloadFailed"] == "true")
                {
                    throw new FileNotFoundException("Caching failed for [" + uuid + "] - check cache service logs for error.");
                }

                // The key dump is built only when debug logging is on.
                if (_logger.IsDebugEnabled)
                {
                    _logger.Debug("cache service: update is present [" + uuid + "] [" + url + "]");
                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (string key in downloadInfo.Keys)
                    {
                        stringBuilder.Append(key + " = \"" + downloadInfo[key] + "\" || ");
                    }
                    _logger.Debug("downloadInfoDetails: " + stringBuilder.ToString());
                }

                string localPath = Path.GetDirectoryName(localFile);
                string fileName = Path.GetFileName(localFile);

                _logger.Debug("Downloading file (" + downloadInfo["uuid"] + ", " + downloadInfo["cachedLocation"] + ", " + fileName + ", " + downloadInfo["sizeinbytes"] + ", " + localPath + ")...");
                // localPath is passed by ref and may come back changed; the next log line prints
                // the value returned. The uuid, cachedLocation and sizeinbytes keys must exist and
                // the size must parse as a long, or the general catch maps the error to
                // FAILED_WITH_FILENOTFOUND.
                downloadStatus = _updateService.Download(downloadInfo["uuid"], downloadInfo["cachedLocation"], fileName, Convert.ToInt64(downloadInfo["sizeinbytes"]), ref localPath);

                _logger.Debug(string.Format("File was downloaded as \"{0}\" with status \"{1}\"", localPath, downloadStatus));

                // For a missing file or a hash mismatch the URL is submitted again with recache
                // set; this call still returns the failed status.
                if (downloadStatus == DownloadStatus.FAILED_WITH_FILENOTFOUND ||
                    downloadStatus == DownloadStatus.FAILED_VERIFY_FILE_HASH ||
                    downloadStatus == DownloadStatus.FAILED_VERIFY_MD5_HASH)
                {
                    _logger.Info("Download failed, re-caching file (" + uuid + ", " + url + ")");
                    _updateService.Submit(uuid, url, true, false);
                }
            }
            catch (TimeoutRejectedException)
            {
                // Raised by the timeout policy wrapped around the polling and reported as
                // FAILED_TIMEDOUT.
                _logger.Error("Timeout when downloading file " + url);
                downloadStatus = DownloadStatus.FAILED_TIMEDOUT;
            }
            catch (Exception ex)
            {
                _logger.Error("Error when downloading file " + url + ": " + ex.Message, ex);
                downloadStatus = DownloadStatus.FAILED_WITH_FILENOTFOUND;
            }

            _logger.Debug(string.Format(@"Exit  <<< {0}.Download(url = {1}, localFile = {2}), returns {3}", FullClassName, url, localFile, downloadStatus));
            return downloadStatus;
        }

        /// <summary>
        /// Submits nothing: the UUID must already be known to the service, or polling goes on until
        /// the timeout unless DownloadInfo reports failure or throws.
        /// </summary>
        public DownloadStatus DownloadByUUID(string uuid, string localFile)
        {
            _logger.Debug("Enter >>> TelriLin.Common.Utility.DownloadUtility.DownloadByUUID(uuid = " + uuid + ", localFile = " + localFile + ")");

            DownloadStatus downloadStatus;

            try
            {
                _logger.Debug("Downloading file info (" + uuid + ")...");
                Dictionary<string, string> downloadInfo = GetRetryPolicy().Execute(() => _updateService.DownloadInfo(uuid));

                if (downloadInfo.ContainsKey("downloadFailed") && downloadInfo["downloadFailed"] == "true")
                {
                    throw new FileNotFoundException("Caching failed for [" + uuid + "] - check cache service logs for error.");
                }

                string localPath = Path.GetDirectoryName(localFile);
                string fileName = Path.GetFileName(localFile);

                _logger.Debug("Downloading file (" + downloadInfo["uuid"] + ", " + downloadInfo["cachedLocation"] + ", " + fileName + ", " + downloadInfo["sizeinbytes"] + ", " + localPath + ")...");
                downloadStatus = _updateService.Download(downloadInfo["uuid"], downloadInfo["cachedLocation"], fileName, Convert.ToInt64(downloadInfo["sizeinbytes"]), ref localPath);

                _logger.Debug(string.Format("File was downloaded as \"{0}\" with status \"{1}\"", localPath, downloadStatus));
            }
            catch (TimeoutRejectedException)
            {
                _logger.Error("Timeout when downloading file " + uuid);
                // Unlike DownloadByURL, a timeout here is reported as FAILED_WITH_FILENOTFOUND,
                // not FAILED_TIMEDOUT.
                downloadStatus = DownloadStatus.FAILED_WITH_FILENOTFOUND;
            }
            catch (Exception ex)
            {
                _logger.Error("Error when downloading file " + uuid + " : " + ex.Message, ex);
                downloadStatus = DownloadStatus.FAILED_WITH_FILENOTFOUND;
            }

            _logger.Debug(string.Format(@"Exit  <<< {0}.Download(url = {1}, localFile = {2}), returns {3}", FullClassName, uuid, localFile, downloadStatus));
            return downloadStatus;
        }

        /// <summary>
        /// Errors are logged and swallowed, so callers get no sign of a failed submission.
        /// </summary>
        public void SubmitToCache(string uuid, string url, bool recache)
        {
            _logger.Debug(string.Format(@"Enter >>> {0}.SubmitToCache(uuid = {1}, url = {2}, recache = {3})", FullClassName, uuid, url, recache));

            try
            {
                _updateService.Submit(uuid, url, recache, false);
            }
            catch (Exception ex)
            {
                _logger.Error("Error when submitting file to cache [" + uuid + ", " + url + "] : " + ex.Message, ex);
            }
            _logger.Debug(string.Format(@"Exit  <<< {0}.SubmitToCache(uuid = {1}, url = {2}, recache = {3})", FullClassName, uuid, url, recache));
        }

        /// <summary>
        /// Queries once without the retry policy; exceptions from DownloadInfo reach the caller.
        /// </summary>
        public bool IsDownloadCompleted(string uuid)
        {
            var downloadInfo = _updateService.DownloadInfo(uuid);

            return IsDownloadCompleted(downloadInfo);
        }

        /// <summary>
        /// A failed entry counts as completed so polling stops, and callers then check
        /// downloadFailed themselves. Values are compared case-sensitively with true, so True
        /// counts as not done.
        /// </summary>
        private bool IsDownloadCompleted(Dictionary<string, string> downloadInfo)
        {
            if (downloadInfo == null)
            {
                return false;
            }

            return (downloadInfo.ContainsKey("downloadFailed") && downloadInfo["downloadFailed"] == "true") ||
                   (downloadInfo.ContainsKey("isupdatepresent") && downloadInfo["isupdatepresent"] == "true");
        }

        private PolicyWrap<Dictionary<string, string>> GetRetryPolicy()
        {
            // A new policy pair is built on each call from the current FileDownloadTimeoutMinutes,
            // so a changed setting applies to the next download.
            var timeoutPolicy = Policy.Timeout(TimeSpan.FromMinutes(DownloadUtilityConfig.FileDownloadTimeoutMinutes));

            // Continue retrying while the file is not downloaded/downloading:
            var retryPolicy = Policy
                .HandleResult<Dictionary<string, string>>(downloadInfo => !IsDownloadCompleted(downloadInfo))
                .WaitAndRetryForever(retryAttempt =>
                {
                    // Retry every 10s for 3 tries, then every 30s
                    var waitTime = retryAttempt > 3
                        ? TimeSpan.FromSeconds(30)
                        : TimeSpan.FromSeconds(10);

                    // TimeSpan.Seconds is only the seconds component, which equals the whole wait
                    // for 10s and 30s.
                    _logger.Debug($"File info is not available yet, trying again in {waitTime.Seconds}s...");
                    return waitTime;
                });

            // The timeout wraps the retry policy, so it limits the whole polling run rather than
            // each DownloadInfo call. Only results are retried: an exception from DownloadInfo
            // ends polling at once. With the 10 minute default, three 10s waits use 30s and about
            // 19 more 30s waits fit before the timeout, leaving out the time the calls take.
            return timeoutPolicy.Wrap(retryPolicy);
        }
    }
}
