/*
 * Downloads a URL to a local file through IWebClient, trying up to six proxy setups in order until
 * one works. Each attempt downloads to "<target>.cacheTmp" and then moves that file onto the
 * target. A WebException moves on to the next setup, a failed rename returns false at once, and
 * other exceptions escape. Proxy and credential changes are made on the shared _webClient and stay
 * in place after the method returns. TestUrl checks reachability separately through HEAD requests.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using TelriLin.Contracts.Logging;
using FileCacheServiceAgent.Update.Objects;
using System.IO.Abstractions;

namespace FileCacheServiceAgent.Update.Downloaders
{
    public class WebDownloader : BaseDownloader
    {
        private readonly IWebClient _webClient;
        private readonly IWebProxy _webProxy;
        private readonly IFileSystem _fileSystem;

        public WebDownloader(IMspLog logger, IWebClient webClient, IWebProxy webProxy, IFileSystem fileSystem) : base(logger)
        {
            _webClient = webClient;
            _webProxy = webProxy;
            _fileSystem = fileSystem;
        }

        public override bool TestUrl(DownloadInfo di)
        {
            // Returns true when the list returned by TestHEADWithAllProxyTypes is not empty.
            return Utility.Instance.TestHEADWithAllProxyTypes(di.URL, 3, _log).Count > 0;
        }

        public override bool DownloadFile(ref DownloadInfo di, string downloadFileName)
        {
            // Captured before the loop so that attempt 1 can restore the client's starting proxy
            // after attempt 0 replaced it.
            IWebProxy originalProxy = _webClient.Proxy;


            // Try downloading with settings 1- use custom proxy, 2- use default proxy, 3- use System proxy, 4- no proxy, 5- bypass proxy, 6- bypass proxy with credentials
            for (int attempt = 0; attempt < 6; attempt++)
            {
                string proxySettings;
                switch (attempt)
                {
                    case 0:
                        // This attempt is skipped when the injected proxy is not a WebProxy or has
                        // no address.
                        string customProxyAddress = GetProxyUri(_webProxy);

                        if (string.IsNullOrEmpty(customProxyAddress))
                            continue;

                        _webClient.Proxy = _webProxy;
                        proxySettings = $"CUSTOM [{customProxyAddress}]";
                        break;
                    case 1:
                        string defaultProxyAddress = GetProxyUri(originalProxy);
                        _webClient.Proxy = originalProxy;
                        proxySettings = $"DEFAULT [{(string.IsNullOrEmpty(defaultProxyAddress) ? "none" : defaultProxyAddress)}]";
                        break;
                    case 2:
                        // Skipped in the same way when the system proxy yields no WebProxy
                        // address.
                        IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                        string systemProxyAddress = GetProxyUri(systemProxy);
                        if (string.IsNullOrEmpty(systemProxyAddress))
                            continue;
                        _webClient.Proxy = systemProxy;
                        proxySettings = $"SYSTEM [{systemProxyAddress}]";
                        break;
                    case 3:
                        // A null proxy sends the request with no proxy at all.
                        _webClient.Proxy = null;
                        proxySettings = "NONE";
                        break;
                    case 4:
                        // A WebProxy with no address makes requests go directly.
                        _webClient.Proxy = new WebProxy();
                        proxySettings = "BYPASS";
                        break;
                    default:
                        // Attempt 4 never skips, so this adds default credentials to the empty
                        // WebProxy it left on the client.
                        if (_webClient.Proxy != null)
                            _webClient.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        else
                            _webClient.Credentials = CredentialCache.DefaultCredentials;
                        proxySettings = "BYPASS with Credentials";
                        break;
                }

                // Download file
                string tempFileName = downloadFileName + ".cacheTmp";
                // Both the temporary file and the target are removed before every attempt, so a
                // run that fails leaves no earlier target behind.
                DeleteFileSafe(tempFileName);
                DeleteFileSafe(downloadFileName);
                try
                {
                    // The logged attempt number is di.DownloadAttempt, not this loop's counter.
                    _log.Debug($"Download Task({Task.CurrentId}) Downloading attempt {di.DownloadAttempt}. uuid:{di.UUID} url:{di.URL}, proxy: {proxySettings}");
                    _webClient.DownloadFile(di.URL, tempFileName);
                    try
                    {
                        // A failed rename ends the method at once, and no other proxy setup is
                        // tried.
                        _fileSystem.File.Move(tempFileName, downloadFileName);
                    }
                    catch (Exception e2)
                    {
                        _log.Error("Error when renaming downloaded temp file " + tempFileName + " to " + downloadFileName, e2);
                        return false;
                    }
                    return true;
                }
                catch (WebException we)
                {
                    // The finally block deletes the partial file before the loop moves on to the
                    // next setup.
                    _log.Debug($"Cannot download file {di.URL} using proxy {proxySettings}. Retrying with different proxy settings. Error message: {we.Message}");
                    HandleWebException(we, di);
                    continue;
                }
                finally
                {
                    // This also runs after success, but by then the file has been moved and
                    // nothing is left to delete.
                    DeleteFileSafe(tempFileName);
                }
            }
            // Reached when every setup either failed with a WebException or was skipped.
            return false;
        }

        private string GetProxyUri(IWebProxy webProxy)
        {
            // Only WebProxy instances expose an address. Any other proxy type gives null, which
            // skips attempts 0 and 2.
            WebProxy proxy = webProxy as WebProxy;
            return proxy?.Address?.ToString();
        }

        private void HandleWebException(WebException we, DownloadInfo di)
        {
            // Check if Inner exception is Unexpected EOF error
            if (we.InnerException != null && we.InnerException.Message.Contains("Received an unexpected EOF"))
            {
                _log.Warn($"Download Task({Task.CurrentId}) Download received an unexpected EOF, url: {di.URL}");
                // The URL stays as given (an HTTPS download is never retried over HTTP); the next
                // proxy setting is tried.
            }
        }

        /// <summary>
        /// Delete failures are only logged as warnings, so a locked file does not stop the next
        /// attempt.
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
                _log.Warn("DeleteFileSafe => Couldn't delete file [" + path + "]", ex);
            }
        }
    }
}
