namespace FileCacheServiceAgent.Update.Downloaders
{
    using System.Net;

    /// <summary>
    /// Defines a wrapper of (e.g. an ftp or https-) client setup to download files.
    /// </summary>
    public interface IWebClient
    {
        /// <summary>
        /// Downloads a file from a remote server, and saves to a specified path in the local file system.
        /// </summary>
        /// <param name="url">The url/endpoint of the remote/upstream server to download from.</param>
        /// <param name="downloadFileName">The path where the file will be stored locally.</param>
        void DownloadFile(string url, string downloadFileName);

        /// <summary>
        /// Gets or sets the <see cref="IWebProxy"/> providing settings for connecting to the remote server through a proxy.
        /// </summary>
        IWebProxy Proxy { get; set; }
        
        /// <summary>
        /// Credentials presented to the remote server when downloading; these are separate from any
        /// credentials held by Proxy.
        /// </summary>
        ICredentials Credentials { get; set; }
    }
}
