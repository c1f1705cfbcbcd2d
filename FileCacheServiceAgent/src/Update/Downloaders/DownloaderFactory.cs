/*
 * Chooses how files are fetched: through a probe cache service at a configured IP address, or
 * directly over the web using the configured proxy. GetDownloader reads three values from
 * AdministrationManager: the probe setting, the bypass permission and the bypass timeout. It
 * parses the setting with ParseProxyCacheServiceConfiguration, then calls
 * GetProxyCacheServiceDownloader, pausing and retrying while bypass is allowed and the timeout has
 * not passed. It falls back to GetWebDownloader only when bypass is allowed. When bypass is
 * forbidden, a missing or failed probe makes it return null, which callers must treat as a
 * cancelled download.
 */
using TelriLin.Contracts.Logging;
using FileCacheServiceAgent.Administration;
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FileCacheServiceAgent.Update.Downloaders;
using System.IO.Abstractions;

namespace FileCacheServiceAgent.Update.Downloaders
{
    public static class DownloaderFactory
    {
        public static BaseDownloader GetDownloader(IMspLog logger)
        {
            var proxyCacheServiceConfiguration = AdministrationManager.Instance().GetProxyCacheService();
            BaseDownloader downloader = null;

            var canBypassProxyCacheService = AdministrationManager.Instance().GetCanBypassProxyCacheService();
            var bypassProxyCacheServiceTimeout = AdministrationManager.Instance().BypassProxyCacheServiceTimeoutSeconds();

            logger.Debug("DownloaderFactory.GetDownloader => proxy cache configuration: " + proxyCacheServiceConfiguration + "," 
                + string.Format(" can bypass probe: {0}, timeout: {1} sec.", canBypassProxyCacheService, bypassProxyCacheServiceTimeout));

            // With bypass forbidden there is no fallback, so an empty probe setting ends the call
            // at once with null.
            if (!canBypassProxyCacheService && string.IsNullOrEmpty(proxyCacheServiceConfiguration))
            {
                logger.Error(string.Format("Missing probe configuration. CanBypassProxyCacheService: {0}, proxy settings: {1}", canBypassProxyCacheService, proxyCacheServiceConfiguration));
                return null;
            }

            // A host that is not an IP literal, such as a DNS name, leaves ip null, so the probe
            // is skipped entirely.
            ParseProxyCacheServiceConfiguration(proxyCacheServiceConfiguration, out var ip, out var port, out var applianceId);

            // If we can bypass and timeout <= 0 we don't need to try connecting to probe
            if (ip != null && (!canBypassProxyCacheService || bypassProxyCacheServiceTimeout > 0))
            {
                // With bypass forbidden there is exactly one probe attempt, because the loop
                // condition requires canBypassProxyCacheService. With bypass allowed, attempts
                // continue until probeFinalExpiryTime.
                logger.Debug("DownloaderFactory.GetDownloader => get probe...");
                // see how long should we keep waiting
                var probeFinalExpiryTime = DateTime.Now.AddSeconds(bypassProxyCacheServiceTimeout);

                // Extra check just in case there's a weird timezone/daylight saving/whatever else thing going on that
                // may extend the while loop for too long
                var extraCheck = DateTime.Now.AddMinutes(2);
                // Example with bypass allowed and a 60 s timeout: attempts come at about 0, 20, 40
                // and 60 s plus connection time, then the loop ends and the web downloader is
                // used. Once extraCheck has passed, each pause becomes 120 s, so the last pause
                // can run beyond the expiry time.
                do
                {
                    downloader = GetProxyCacheServiceDownloader(logger, ip, port, applianceId);
                    if (downloader == null && canBypassProxyCacheService)
                    {
                        // The cast truncates, so a 90 s timeout is logged as 1 minute.
                        logger.Info(string.Format("DownloaderFactory.GetDownloader => Probe isn't available, but it can be bypassed after {0} minutes (expiring on {1}).",
                            (int)(bypassProxyCacheServiceTimeout / 60.0), probeFinalExpiryTime.ToLongTimeString()));

                        // The minimum between 20 seconds and the rest of the configured timeout in ms
                        var sleepTime = DateTime.Now < extraCheck ? Math.Min(20000, bypassProxyCacheServiceTimeout * 1000) : 120 * 1000;
                        logger.Info(string.Format("DownloaderFactory.GetDownloader => Waiting {0} seconds and then trying again...",
                            sleepTime / 1000));
                        Thread.Sleep(sleepTime);
                    }
                }
                // Try while we null downloader and the current time still doesn't reach the expiry time
                while (downloader == null && DateTime.Now < probeFinalExpiryTime && canBypassProxyCacheService);
            }

            // We're not allowed to bypass the probe but the probe can't be reached:
            // Cancel download
            if (downloader == null && !canBypassProxyCacheService)
            {
                logger.Error("DownloaderFactory.GetDownloader => Probe isn't available. Not allowed to go direct, canceling download.");
                return null;
            }

            // Only reached with bypass allowed, when the probe was unconfigured, was not an IP
            // address, was skipped for a zero timeout, or never answered.
            if (downloader == null)
            {
                logger.Debug("DownloaderFactory.GetDownloader => probe isn't available, go direct");
                downloader = GetWebDownloader(logger);
            }
            else
            {
                logger.Debug("DownloaderFactory.GetDownloader => probe is available.");
            }

            return downloader;
        }

        internal static WebDownloader GetWebDownloader(IMspLog logger)
        {
            var proxy = AdministrationManager.Instance().GetConfigurationProxy();
            logger.Debug("Creating web downloader");
            // Each call builds a new ExtendedWebClient, with its 10-minute default request
            // timeout, plus the real file system implementation.
            return new WebDownloader(logger, new ExtendedWebClient(), proxy, new FileSystem());
        }

        internal static ProxyCacheServiceDownloader GetProxyCacheServiceDownloader(IMspLog logger, IPAddress ip, int port, string applianceId)
        {
            logger.Debug(string.Format("Opening connection to Dravovik Probe Cache Service (IP = {0}, Port = {1}, ApplianceId = {2})...", ip, port, applianceId));
            var service = new NUSClientPublic.UpdateService(ip, port, applianceId);
            try
            {
                // Hello() is the reachability test: any exception inside the try yields null,
                // which GetDownloader reads as "probe unavailable". The service object is
                // constructed outside the try, so failures there propagate to the caller.
                service.Hello();
                logger.Debug("Connection to Dravovik Probe Cache Service opened.");
                return new ProxyCacheServiceDownloader(logger, service);
            }
            catch (Exception e)
            {
                logger.Error("Error when opening connection to Dravovik Probe Cache Service: \"" + e.Message + "\"", e);
                return null;
            }
        }

        /// <summary>
        /// Defaults of null ip, port 15000 and an empty id remain for empty input or no match. The
        /// unanchored pattern takes the first run of letters, digits, underscores and dots as host,
        /// optional ':' digits as port, and optional '@' text as id. A setting shaped like
        /// host:16000@X gives port 16000 and id X. A bare "host:" or a port too large for int falls
        /// back to 15000.
        /// </summary>
        internal static void ParseProxyCacheServiceConfiguration(string proxyCacheServiceConfiguration, out IPAddress ip, out int port, out string probeApplianceId)
        {
            ip = null;
            port = 15000;
            probeApplianceId = string.Empty;
            if (!string.IsNullOrEmpty(proxyCacheServiceConfiguration))
            {
                var match = Regex.Match(proxyCacheServiceConfiguration, @"(?<host>[\d\w.]+)(\:(?<port>\d*))?(@(?<applianceId>.*))?");
                if (match.Success)
                {
                    IPAddress.TryParse(match.Groups["host"].Value, out ip);
                    if (!int.TryParse(match.Groups["port"].Value, out port)) port = 15000;
                    probeApplianceId = match.Groups["applianceId"].Value;
                }
            }
        }
    }
}
