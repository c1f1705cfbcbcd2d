/*
 * Downloads a file through a proxy cache service. It first submits the request to IUpdateService,
 * then polls DownloadInfo until the service reports the update as present. The polling runs under
 * a retry-forever policy wrapped in an overall timeout. It then has the service download the file
 * to a temporary location and moves that file onto the target name. A cache miss or a failed hash
 * check resubmits the request with recache forced. The method returns true only when the final
 * status is E_SUCCEED, and the temporary file is removed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelriLin.Contracts.Logging;
using NUSClientPublic;
using Polly;
using Polly.Timeout;
using Polly.Wrap;
using FileCacheServiceAgent.Update.Objects;

namespace FileCacheServiceAgent.Update.Downloaders
{
    public class ProxyCacheServiceDownloader : BaseDownloader
    {
        /// <summary>
        /// Default total time for polling. This and the two retry waits below are internal and
        /// settable, so they can be shortened.
        /// </summary>
        internal double DownloadTimeoutInMinutes { get; set; } = 10;
        internal double DownloadShortRetryInSeconds { get; set; } = 10;
        internal double DownloadLongRetryInSeconds { get; set; } = 30;

        private readonly IUpdateService _updateService;
        private const string FullClassName = "FileCacheServiceAgent.Update.Downloaders.ProxyCacheServiceDownloader";

        public ProxyCacheServiceDownloader(IMspLog logger, IUpdateService updateService)
            : base(logger)
        {
            this._updateService = updateService;
        }

        public override bool DownloadFile(ref DownloadInfo di, string downloadFileName)
        {
            _log.Debug($"Enter >>> {FullClassName}.DownloadFile(di.UUID = {di.UUID}, downloadFileName = {downloadFileName})");

            // tempDir starts as the target's directory and is passed by ref to Download. After a
            // successful download it is used as the downloaded file's path.
            string tempDir = Path.GetDirectoryName(downloadFileName);                           // Local directory where the downloaded file will be placed
            string fileName = Path.GetFileName(downloadFileName) + ".cacheTmp";
            // Clears any leftover "<target>.cacheTmp" in that directory before submitting.
            DeleteFileSafe(Path.Combine(tempDir, fileName));
            // Submit an update to ProxyCacheCommonServices so that they initiate download
            string uuid = string.IsNullOrEmpty(di.RemoteUUID) ? di.UUID : di.RemoteUUID;
            // A RemoteUUID, when set, takes precedence over the local UUID for every call to the
            // service.
            _log.Debug($"Submitting file {fileName} from {di.URL}, remote UUID = {uuid}, recache = {di.RecacheInProxyCacheService}");
            // The request must be submitted before polling, because polling only ends once the
            // service knows the update.
            _updateService.Submit(uuid, di.URL, fileName, fileName, di.SizeNeededInBytes, di.KBs, String.Empty, String.Empty, String.Empty, di.RecacheInProxyCacheService);

            bool downloadSuccess = false;
            try
            {
                // Get download info retry policy. Try until update is available in Proxy Cache Service
                var getDownloadInfoRetryPolicy = GetRetryPolicy();

                // Get information for the file to be downloaded from ProxyCacheCommonServices
                // Retry until update is present in the service.
                Dictionary<string, string> downloadInfo = getDownloadInfoRetryPolicy.Execute(() =>
                {
                    // Exceptions here become null, which the retry policy treats as "not ready".
                    // Service errors therefore keep being retried until the timeout.
                    try
                    {
                        return _updateService.DownloadInfo(uuid);
                    }
                    catch (Exception e)
                    {
                        _log.Warn($"Error when downloading file {fileName}, remote UUID = {uuid} from proxy cache, message: {e.Message}", e);
                        return null;
                    }
                });

                // The keys "uuid", "cachedLocation", "sizeinbytes" and "checksum" are read without
                // checks. Only TimeoutRejectedException is caught below, so any other exception
                // leaves the method after the finally block runs.
                _log.Debug($"Downloading file {fileName}, remote UUID = {downloadInfo["uuid"]} from proxy cache");
                DownloadStatus ds = _updateService.Download(downloadInfo["uuid"],
                    downloadInfo["cachedLocation"],
                    fileName,
                    Convert.ToInt64(downloadInfo["sizeinbytes"]),
                    downloadInfo["checksum"],
                    ref tempDir);
                // A failed status is only logged here and then goes on to the recache check.
                if (ds != DownloadStatus.E_SUCCEED)
                {
                    _log.Error(string.Format("Error when downloading file {0}, remote UUID = {1} from proxy cache. Download Status = {2}",
                              fileName, downloadInfo["uuid"], ds));
                }
                else
                {
                    try
                    {
                        // A failed move becomes E_FILESYSTEM_ERROR, so the method returns false
                        // and no recache is requested.
                        File.Move(tempDir, downloadFileName);
                    }
                    catch (Exception e2)
                    {
                        _log.Error("Error when renaming downloaded temp file " + tempDir + ", remote UUID = " + downloadInfo["uuid"] + ".", e2);
                        ds = DownloadStatus.E_FILESYSTEM_ERROR;
                    }
                }

                // Recache the file if it is again not in proxy cache (cluster services) or its hash is bad
                if (ds == DownloadStatus.E_CACHE_MISS || ds == DownloadStatus.E_HASH_CHECK_FAILED_ERROR)
                {
                    // The resubmit forces the service to fetch the file again for a later call.
                    // This call still returns false.
                    _log.Info($"    --> re-caching file ({fileName}, {downloadInfo["uuid"]})");
                    _updateService.Submit(uuid, di.URL, fileName, fileName, di.SizeNeededInBytes, di.KBs, String.Empty, String.Empty, String.Empty, true);
                }

                downloadSuccess = ds == DownloadStatus.E_SUCCEED;
            }
            catch (TimeoutRejectedException e1)
            {
                // The overall timeout ends polling, and the method returns false.
                _log.Error("There was a timeout during download from proxy cache.", e1);
            }
            finally
            {
                // After a successful move nothing is left at tempDir. If Download did not change
                // tempDir, it is still a directory, File.Exists returns false, and nothing is
                // deleted.
                DeleteFileSafe(tempDir);
            }
            _log.Debug($"Exit  <<< {FullClassName}.DownloadFile(di.UUID = {di.UUID}, downloadFileName = {downloadFileName}), returns {downloadSuccess}");
            return downloadSuccess;
        }

        private PolicyWrap<Dictionary<string, string>> GetRetryPolicy()
        {
            // The timeout sits outside the retry, so it bounds all attempts and waits together.
            var timeoutPolicy = Policy.Timeout(TimeSpan.FromMinutes(DownloadTimeoutInMinutes));

            // Retries when the result is null, lacks "isupdatepresent", or has any value other
            // than the exact lowercase "true".
            var retryForeverPolicy = Policy.HandleResult<Dictionary<string, string>>
                (downloadInfo => downloadInfo == null || !downloadInfo.ContainsKey("isupdatepresent") ||
                                 downloadInfo["isupdatepresent"] != "true")
                .WaitAndRetryForever(retryAttempt =>
                {
                    // retryAttempt starts at 1, so with the defaults the waits are 10, 10, 10, 30,
                    // 30 seconds and so on.
                    TimeSpan retryInterval = retryAttempt > 3
                        ? TimeSpan.FromSeconds(DownloadLongRetryInSeconds)
                        : TimeSpan.FromSeconds(DownloadShortRetryInSeconds);

                    _log.Debug($"File info is not available yet, trying again in {retryInterval.Seconds}s...");
                    return retryInterval;
                });

            return timeoutPolicy.Wrap(retryForeverPolicy);
        }

        /// <summary>
        /// Delete failures are only logged as warnings, so cleanup never interrupts a download.
        /// </summary>
        private void DeleteFileSafe(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                _log.Warn($"{FullClassName}.DeleteFileSafe => Couldn't delete file [{path}]", ex);
            }
        }
    }
}
