/*
 * Probes URLs with HTTP HEAD requests under several proxy setups and uses the result to decide
 * whether a cached update must be downloaded again. It also checks downloaded file sizes and
 * rewrites relative URLs against a server base. FileHasChangedSinceLastDownload calls
 * TestHEADWithAllProxyTypes, which walks the ProxyType values in order and calls TestHEAD for
 * each. TestHEAD retries one setup, getting a fresh request per attempt from
 * GetWebRequestForProxyType. An empty WebHeaderCollection is the common signal for "not
 * reachable". The custom proxy and last-attempt timeout come from AdministrationManager.
 */
using System;
using System.IO;
using System.Net;
using FileCacheServiceAgent.Administration;
using System.Text;
using System.Text.RegularExpressions;
using FileCacheServiceAgent.Update.Objects;
using TelriLin.Contracts.Logging;

namespace FileCacheServiceAgent.Update
{
    public class Utility : IUtility
    {
        /// <summary>
        /// Shared instance, created once when the type is initialised.
        /// </summary>
        public static Utility Instance
        {
            get { return instance; }
        }

        static Utility instance = new Utility();

        /// <summary>
        /// Returns true only when a HEAD response arrived and either it lacks Last-Modified or that
        /// header is later than update.CachedDateTime. Failing to reach the URL gives false, so an
        /// unreachable source never triggers a new download. Each proxy type gets three attempts.
        /// </summary>
        public bool FileHasChangedSinceLastDownload(Objects.Update update, IMspLog _log)
        {
            var headers = TestHEADWithAllProxyTypes(update.Url, 3, _log);
            // An unreachable URL gives an empty collection, not null.
            if (headers != null && headers.Count > 0)
            {
                var url = update.Url;
                var fileLastModifiedDateTime = headers.Get("Last-Modified");
                if (string.IsNullOrEmpty(fileLastModifiedDateTime))
                {
                    _log.DebugFormat("FileHasChangedSinceLastDownload: Last-Modified Header for [{0}] is empty or missing, returning true", url.ToString());
                    return true;
                }
                // DateTime.Parse reads the HTTP date and converts a GMT-marked value to local
                // time; an unparseable header throws out of this method.
                DateTime fileLastModified = DateTime.Parse(fileLastModifiedDateTime);

                DateTime cachedDateTimeOfFile;
                // A missing or unreadable cached date becomes MinValue, so any valid Last-Modified
                // is later and the file counts as changed.
                if (!DateTime.TryParse(update.CachedDateTime, out cachedDateTimeOfFile))
                    cachedDateTimeOfFile = DateTime.MinValue;

                // If the Local modified date & time is less then what was downloaded
                // then we need to re-download the file.

                if (fileLastModified.CompareTo(cachedDateTimeOfFile) > 0)
                {
                    _log.DebugFormat("FileHasChangedSinceLastDownload: Last-Modified Header for [{0}] is later than cached date, returning true", url.ToString());
                    return true;
                }
                // Equal timestamps end here: only a strictly later Last-Modified counts as a
                // change.
                _log.DebugFormat("FileHasChangedSinceLastDownload: Last-Modified Header for [{0}] is not later than cached date, returning false", url.ToString());
            }
            _log.DebugFormat("FileHasChangedSinceLastDownload: HEAD test failed for [{0}], returning false", update.Url.ToString());
            return false;
        }

        public virtual WebHeaderCollection TestHEADWithAllProxyTypes(string uriString, int retry, IMspLog _log)
        {
            // Default pause of 5000 ms between proxy types.
            return TestHEADWithAllProxyTypes(uriString, retry, 5000, _log);
        }

        public virtual WebHeaderCollection TestHEADWithAllProxyTypes(string uriString, int retry, 
            int sleepBetweenRequests,
            IMspLog _log)
        {
            // Enum.GetValues yields numeric order, here CUSTOM, DEFAULT, SYSTEM, NONE,
            // DEFAULT_CREDS. With retry 3, the worst case is fifteen HEAD requests plus a pause
            // after each failing type.
            foreach (ProxyType proxyType in Enum.GetValues(typeof(ProxyType)))
            {
                var result = TestHEAD(proxyType, uriString, retry, _log);
                // The first type that returns any headers wins; later types are not tried.
                if (result.Count > 0) return result;
                System.Threading.Thread.Sleep(sleepBetweenRequests);
            }
            return new WebHeaderCollection();
        }

        /// <summary>
        /// Member order sets the order in which TestHEADWithAllProxyTypes tries them, so reordering
        /// or inserting a value changes which connection path is preferred.
        /// </summary>
        public enum ProxyType
        {
            CUSTOM,
            DEFAULT,
            SYSTEM,
            NONE,
            DEFAULT_CREDS
        }

        /// <summary>
        /// Makes up to retry attempts with one proxy setup and returns the headers of the first
        /// response showing the URI answered, or an empty collection. Only the last attempt uses
        /// the configured timeout. With retry 3, attempts 0 and 1 wait 5 s and attempt 2 waits
        /// GetTestHeadTimeout() seconds. A retry of 0 or less makes no request.
        /// </summary>
        public virtual WebHeaderCollection TestHEAD(ProxyType proxyType, string uriString, int retry, 
            IMspLog log)
        {
            for (var retryNb = 0; retryNb < retry; retryNb++)
            {                
                try
                {
                    var proxyTypeDescription = string.Empty;
                    var webRequest = GetWebRequestForProxyType(proxyType, uriString, retryNb == (retry - 1), out proxyTypeDescription);
                    // A null request means this proxy type does not apply to the URI, so the
                    // remaining attempts are skipped.
                    if (webRequest == null)
                        break;
                    try
                    {
                        // http://stackoverflow.com/questions/2788649/how-can-i-check-if-an-url-exists
                        using (var response = webRequest.GetResponse())
                        {
                            log.Info(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is reachable", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb));
                            return response.Headers;
                        }
                    }
                    catch (WebException exception)
                    {
                        // An unexpected EOF is taken as proof the host answered, and the headers
                        // come from exception.Response. If no response is attached, the resulting
                        // exception reaches the outer catch and the next attempt runs.
                        if (exception.InnerException != null && exception.InnerException.Message.Contains("Received an unexpected EOF"))
                        {
                            log.Info(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: Server sent back unexpected EOF but URI is reachable", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb));
                            return exception.Response.Headers;
                        }
                        if (exception.Response != null)
                        {
                            try
                            {
                                // A 405 or 501 means the server rejects HEAD itself, so the URI
                                // counts as reachable and the error response's headers are
                                // returned.
                                HttpWebResponse errorResponse = (HttpWebResponse)exception.Response;
                                // Server doesn't support HEAD operation but the URL is valid, just return headers
                                if (errorResponse.StatusCode == HttpStatusCode.MethodNotAllowed
                                    || errorResponse.StatusCode == HttpStatusCode.NotImplemented)
                                {
                                    log.Info(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: Server did not return HEAD but URI is reachable", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb));
                                    return errorResponse.Headers;
                                }
                                // Proxy didn't allow it, but the server might be reachable
                                if (errorResponse.StatusCode == HttpStatusCode.Forbidden
                                    || errorResponse.StatusCode == HttpStatusCode.NotFound)
                                {
                                    // A 403 or 404 ends this proxy type at once: retryNb is set to
                                    // retry and the loop increment takes it past the limit, so the
                                    // next type is tried without further retries.
                                    log.Debug(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable ({4}). Let's try another connection settings...", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, errorResponse.StatusCode));
                                    // Let's try another way of connecting                                
                                    retryNb = retry;
                                    continue;
                                }
                                log.Debug(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable ({4}). Let's try another connection settings...", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, errorResponse.StatusCode));
                                // Any other HTTP error status retries the same proxy type.
                                continue;
                            }
                            catch (Exception ex)
                            {
                                // This should never happen...
                                log.Error(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable: {4}. Let's try another connection settings...", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, ex.Message));
                                // Reached if the response cannot be cast to HttpWebResponse; the
                                // attempt is logged as an error and the loop retries.
                                continue;
                            }
                        }
                        // No HTTP response was received. Messages are matched against exact
                        // English text, so other wording goes to the Warn branch. All three
                        // branches only log, then retry.
                        if (exception.Message == "The operation has timed out")
                        {
                            log.Debug(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable ({4}). Let's try another connection settings...", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, exception.Message));
                        }
                        else if (exception.Message == "Unable to connect to the remote server")
                        {
                            // The inner exception's type and message are appended, because the
                            // outer message alone does not say why the connection failed.
                            var fullMessage = new StringBuilder(exception.Message);
                            if (exception.InnerException != null)
                            {
                                fullMessage.Append(" ---> ");
                                fullMessage.Append(exception.InnerException.GetType().FullName);
                                fullMessage.Append(": ");
                                fullMessage.Append(exception.InnerException.Message);
                            }
                            log.Debug(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable ({4}). Let's try another connection settings...",
                                uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, fullMessage.ToString()));
                        }
                        else
                        {
                            log.Warn(string.Format("\t\tTestHEAD[{0}, proxy: {1}, timeout: {2}s, #{3}]: URI is NOT reachable ({4}). Let's try another connection settings...", uriString, proxyTypeDescription, webRequest.Timeout / 1000, retryNb, exception.Message), exception);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches anything thrown outside the WebException handler, such as
                    // WebRequest.Create rejecting the URI or the proxy lookup failing; the loop
                    // then moves on.
                    log.Debug(string.Format("\t\tTestHEAD[{0}, #{1}]: Exception: {2}. Let's try another connection settings...", uriString, retryNb, e.Message));
                }
            }
            // Reached when every attempt failed or the type did not apply; callers test Count, not
            // null.
            return new WebHeaderCollection();
        }

        /// <summary>
        /// Builds a HEAD request with redirects disabled, so the returned headers describe the
        /// first response rather than a redirect target. Returns null when the chosen proxy type
        /// has no proxy that would be used for this URI. proxyTypeDescription is only used for
        /// logging.
        /// </summary>
        internal HttpWebRequest GetWebRequestForProxyType(ProxyType proxyType, string uriString, bool lastAttempt, out string proxyTypeDescription)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(uriString);
            // GetTestHeadTimeout is in seconds; for example, 30 gives 30000 ms on the last
            // attempt.
            webRequest.Timeout = lastAttempt ? AdministrationManager.Instance().GetTestHeadTimeout() * 1000 : 5000;
            proxyTypeDescription = string.Empty;
            webRequest.AllowAutoRedirect = false;
            webRequest.Method = "HEAD";
            switch (proxyType)
            {
                case ProxyType.CUSTOM:
                    // CUSTOM needs a configured proxy that actually handles this URI; otherwise
                    // the method returns null.
                    var configProxy = AdministrationManager.Instance().GetConfigurationProxy();
                    string proxyCustomUri = GetProxyUri(configProxy, uriString);
                    if (configProxy == null || string.IsNullOrEmpty(proxyCustomUri)) { return null; }
                    webRequest.Proxy = configProxy;
                    proxyTypeDescription = "CUSTOM [" + proxyCustomUri + "]";
                    break;
                case ProxyType.DEFAULT:
                    proxyTypeDescription = "DEFAULT";
                    // DEFAULT keeps whatever proxy the new request already has and only describes
                    // it. Unlike CUSTOM and SYSTEM it never returns null, so a request is still
                    // made when no proxy applies.
                    var proxy = webRequest.Proxy;
                    string proxyUri = GetProxyUri(proxy, uriString);
                    if (proxy == null || string.IsNullOrEmpty(proxyUri))
                    {
                        proxyTypeDescription += " [none]";
                    }
                    else
                    {
                        proxyTypeDescription += " [" + proxyUri + "]";
                    }
                    break;
                case ProxyType.SYSTEM:
                    // SYSTEM uses the operating system's proxy settings and, like CUSTOM, returns
                    // null when none applies to this URI.
                    var systemProxy = WebRequest.GetSystemWebProxy();
                    var systemUri = GetProxyUri(systemProxy, uriString);
                    if (systemProxy == null || string.IsNullOrEmpty(systemUri)) { return null; }
                    webRequest.Proxy = systemProxy;
                    proxyTypeDescription = "SYSTEM [" + systemUri + "]";
                    break;
                case ProxyType.NONE:
                    // NONE forces a direct connection by clearing the proxy.
                    webRequest.Proxy = null;
                    proxyTypeDescription = "NONE";
                    break;
                case ProxyType.DEFAULT_CREDS:
                    // DEFAULT_CREDS sends the logged-on user's default credentials to the default
                    // proxy when one applies, otherwise to the target server.
                    var defaultProxy = webRequest.Proxy;
                    string defaultUri = GetProxyUri(defaultProxy, uriString);
                    if (defaultProxy != null && !string.IsNullOrEmpty(defaultUri))
                    {
                        proxyTypeDescription = "DEFAULT [" + defaultUri + "] with default credentials";
                        webRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    else
                    {
                        proxyTypeDescription = "NONE with default credentials";
                        webRequest.Credentials = CredentialCache.DefaultCredentials;
                    }
                    break;
            }

            return webRequest;
        }

        private static string GetProxyUri(IWebProxy customProxy, string uriString)
        {
            // GetProxy gives the proxy URI to use, or the destination itself when the proxy is
            // bypassed; a null proxy makes url null.
            var url = customProxy?.GetProxy(new Uri(uriString))?.ToString();

            // A result equal to the destination means no proxy applies and yields empty. A null
            // url is returned as null, which is why callers use IsNullOrEmpty.
            return url == uriString ? string.Empty : url;
        }

        public bool VerifyFileIntegrity(DownloadInfo di, string downloadFileName, IMspLog _log)
        {
            // A file that does not exist always fails the check.
            FileInfo fi = new FileInfo(downloadFileName);
            if (fi.Exists)
            {
                // If the file size to download is 0 then we just return true, 
                // since the normally best way to obtain the FileSize is to compare the passed value against the actual 
                // file, if the value is 0 then: a) this is a valid file size or 2 issues are present.... as such return true and let 
                // some other functionality determine if a 0 is a valid size to compare against... Otherwise 0 value would 
                // start out a infinate loop of downloading the same file.
                if (long.Parse(di.SizeNeededInBytes) == 0)
                    return true;
                // The file passes when it is at least the expected size: expected 1000 with 1024
                // bytes on disk gives true, with 900 bytes gives false. long.Parse throws on an
                // empty or non-numeric SizeNeededInBytes.
                if (long.Parse(di.SizeNeededInBytes) <= fi.Length)
                {
                    _log.TraceFormat("\tDownload Successful for: {0}, Size expected: [{1}] Size Downloaded [{2}]",
                                      Path.GetFileName(downloadFileName),
                                      di.SizeNeededInBytes,
                                      fi.Length);
                    return true;
                }
                _log.TraceFormat("\tFilename: [{0}] Expected Size: [{1}] Actual Size: [{2}]",
                    Path.GetFileName(downloadFileName),
                    di.SizeNeededInBytes,
                    fi.Length);
            }
            return false;
        }

        internal static string AddSisUrl(string url, string sisServerUrl)
        {
            // Null or blank input is returned unchanged, as is a URL already starting with
            // sisServerUrl (compared ignoring case).
            var newUrl = url;
            if (string.IsNullOrWhiteSpace(newUrl)) return newUrl;
            if (newUrl.StartsWith(sisServerUrl, StringComparison.InvariantCultureIgnoreCase)) return newUrl;
            // Strips one fixed http or https host prefix from the start, so what remains becomes a
            // path relative to sisServerUrl.
            newUrl = Regex.Replace(newUrl, @"^http(s)?\:\/\/sis\.vendor\.example", String.Empty, RegexOptions.IgnoreCase);
            // Anything not starting with http: or https: is treated as relative and joined to
            // sisServerUrl, adding a slash only when needed: base "B/" with "x/y.cab" or
            // "/x/y.cab" both give "B/x/y.cab". A URL on any other http or https host is left as
            // is.
            if (!(newUrl.ToLowerInvariant().StartsWith("http:")) && !(newUrl.ToLowerInvariant().StartsWith("https:")))
            {
                newUrl = sisServerUrl.TrimEnd('/') + (newUrl.StartsWith("/") ? String.Empty : "/") + newUrl;
            }
            return newUrl;
        }
    }
}
