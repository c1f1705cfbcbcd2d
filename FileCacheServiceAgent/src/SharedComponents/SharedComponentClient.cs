/*
 * Fetches component details from a remote details file. The constructor resolves the details URL
 * against the SIS URL and picks a local path under CommonApplicationData named after the URL's
 * last segment. GetComponentDetails downloads that file with the downloader chosen by
 * DownloaderFactory, then parses it through ComponentDetailsController. It returns null when there
 * is no URL, when no downloader is available, when the download reports failure, or when parsing
 * throws.
 */
using System;
using System.IO;
using System.Linq;
using TelriLin.Contracts.Logging;
using Utility = FileCacheServiceAgent.Update.Utility;
using Downloaders = FileCacheServiceAgent.Update.Downloaders;

namespace FileCacheServiceAgent.SharedComponents
{
    public class SharedComponentClient
    {
        private readonly IMspLog _logger;
        private readonly string _sisUrl;
        private readonly Uri _detailsUri;
        private readonly string _localDetails;

        public SharedComponentClient(IMspLog logger, string sisUrl, string detailsUrl)
        {
            _logger = logger;
            _sisUrl = sisUrl;

            string detailsSisUrl = Utility.AddSisUrl(detailsUrl, _sisUrl);
            // If AddSisUrl yields null or empty, both _detailsUri and _localDetails stay null, and
            // GetComponentDetails then returns null without downloading.
            if (!string.IsNullOrEmpty(detailsSisUrl))
            {
                _detailsUri = new Uri(detailsSisUrl);
                // For a URL ending in "/components/details.json", the last segment is
                // "details.json", so the file lands in
                // TelriLin\FileCacheServiceAgent\details.json.
                _localDetails = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "TelriLin\\FileCacheServiceAgent",
                    _detailsUri.Segments[_detailsUri.Segments.Length - 1]);
            }        
        }

        public FileCacheServiceAgent.SharedComponents.ComponentDetails GetComponentDetails()
        {
            if (_detailsUri != null && Download(_detailsUri))
            {
                try
                {
                    return ComponentDetailsController.GetComponentDetails(_localDetails, _sisUrl);
                }
                catch (Exception ex)
                {
                    _logger.Error($"{nameof(SharedComponentClient)}.{nameof(GetComponentDetails)} => Error when reading component details from the \"{_localDetails}\" file, error message = {ex.Message}", ex);
                }
            }
            return null;
        }

        private bool Download(Uri detailsUri)
        {
            Downloaders.BaseDownloader downloader = Downloaders.DownloaderFactory.GetDownloader(_logger);
            if (downloader == null)
            {
                _logger.Info($"{nameof(SharedComponentClient)}.{nameof(Download)} => couldn't resolve downloader, probe is unreachable.");
                return false;
            }

            // A fresh Guid and a time-limited id built from the URL go in alongside the URL. The
            // same URL therefore maps to the same id within a six-hour window.
            Update.Objects.DownloadInfo di = new Update.Objects.DownloadInfo(
                Guid.NewGuid().ToString(), 
                detailsUri.ToString(), 
                "0", 
                string.Empty, 
                GetTimeLimitedUuid(detailsUri.ToString(), DateTime.Now),
                false);


            try
            {
                // Removes any earlier copy before downloading. A failed delete is only logged, and
                // the download still runs.
                if (File.Exists(_localDetails))
                {
                    File.Delete(_localDetails);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to delete existing {0} {1}", _localDetails, ex);
            }

            return downloader.DownloadFile(ref di, _localDetails);
        }

        internal string GetTimeLimitedUuid(string url, DateTime now)
        {
            // The hour is floored to a six-hour block. At 14:35, 6 * (14 / 6) = 12, so the stamp
            // ends in "12".
            DateTime start = new DateTime(now.Year, now.Month, now.Day, 6 * (now.Hour / 6), 0, 0);
            string uuid = Path.GetInvalidFileNameChars().Aggregate(url, (current, c) => current.Replace(c.ToString(), "_"));
            // Keeps the last 249 characters, so with "_" and the 10-digit stamp the result is at
            // most 260 characters long.
            if (uuid.Length >  249)
            {
                uuid = uuid.Substring(uuid.Length - 249);
            }

            return $"{uuid}_{start:yyyyMMddHH}";
        }
    }
}
