/*
 * A WebClient whose requests use a settable timeout (default 600000 ms), have keep-alive off and
 * accept any content type. It exposes these through IWebClient so it can be handed to
 * WebDownloader. GetWebRequest applies the settings to each request the base class creates, so a
 * Timeout change affects every request made afterwards.
 */
using System.Net;

namespace FileCacheServiceAgent.Update
{
    internal class ExtendedWebClient : WebClient, Downloaders.IWebClient
    {
        private int _timeout;

        public ExtendedWebClient()
        {
            _timeout = 600000; // 10 minutes
        }

        public int Timeout
        {
            // Timeout in milliseconds, default = 600,000 msec
            get { return _timeout; }
            set { _timeout = value; }
        }

        protected override WebRequest GetWebRequest(System.Uri address)
        {
            
            var result = (HttpWebRequest) base.GetWebRequest(address);
            result.Timeout = _timeout;
            result.KeepAlive = false;
            result.Accept = "*/*";
            return result;
        }

        /// <summary>
        /// The explicit interface members forward to the inherited WebClient members. DownloadFile
        /// runs WebClient's synchronous download, which returns once the file is written.
        /// </summary>
        void Downloaders.IWebClient.DownloadFile(string url, string downloadFileName)
        {
            DownloadFile(url, downloadFileName);
        }

        IWebProxy Downloaders.IWebClient.Proxy
        {
            get { return Proxy; }
            set { Proxy = value; }
        }

        ICredentials Downloaders.IWebClient.Credentials
        {
            get { return Credentials; }
            set { Credentials = value; }
        }
    }
}
