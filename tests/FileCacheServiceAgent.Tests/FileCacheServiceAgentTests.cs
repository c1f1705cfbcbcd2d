using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using FileCacheServiceAgent.Interface.Client;
using FileCacheServiceAgent.SharedComponents;
using FileCacheServiceAgent.Update;
using FileCacheServiceAgent.Update.Downloaders;
using FileCacheServiceAgent.Update.Objects;
using TelriLin.Common.Utility;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using Xunit;
using AdministrationClient = FileCacheServiceAgent.Administration.Client.Administration;

namespace FileCacheServiceAgent.Tests
{
    [Collection("Service")]
    public class FileCacheServiceAgentTests
    {
        private readonly ServiceFixture _fixture;
        private readonly UpdateService _updateService = new UpdateService(ServiceFixture.Log);
        private readonly AdministrationClient _administration = new AdministrationClient();

        public FileCacheServiceAgentTests(ServiceFixture fixture)
        {
            _fixture = fixture;
            Configure(c => { c.ProxyCacheService = string.Empty; c.CanBypassProxyCacheService = true; });
        }

        /// <summary>
        /// The service's administration object itself, for the calls that the administration client does not offer.
        /// </summary>
        private static FileCacheServiceAgent.Administration.Administration RemoteAdministration =>
            (FileCacheServiceAgent.Administration.Administration)Activator.GetObject(typeof(FileCacheServiceAgent.Administration.Administration), "ipc://CacheService/Administration");

        private void Configure(Action<IFileCacheServiceAgentConfiguration> change)
        {
            IFileCacheServiceAgentConfiguration configuration = _administration.GetConfiguration();
            change(configuration);
            Assert.True(_administration.SetConfiguration(configuration, out string error), error);
        }

        /// <summary>
        /// Puts a file of random bytes on the local web server and returns its URL.
        /// </summary>
        private string Publish(string name, int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(_fixture.WebRoot, name), bytes);
            return ServiceFixture.WebUrl + name;
        }

        /// <summary>
        /// Publishes a file, submits its URL and waits until the service has cached it.
        /// </summary>
        private Dictionary<string, string> Cache(string name, int size, out string url, int seconds = 60)
        {
            url = Publish(name, size);
            string uuid = Guid.NewGuid().ToString();
            _updateService.Submit(uuid, url, false, false);
            return WaitFor(() => _updateService.DownloadInfo(uuid), "isupdatepresent", "true", seconds);
        }

        private Dictionary<string, string> WaitFor(Func<Dictionary<string, string>> downloadInfo, string key, string value, int seconds = 60)
        {
            Dictionary<string, string> info = null;
            ServiceFixture.Wait(() => (info = downloadInfo()).TryGetValue(key, out string v) && v == value, seconds);
            return info;
        }

        /// <summary>
        /// Fetches the cached file described by info with the client's block download.
        /// </summary>
        private DownloadStatus Fetch(Dictionary<string, string> info, string fileName, string checksum, out string destination)
        {
            destination = Path.Combine(_fixture.Root, "fetched-" + info["uuid"]);
            Directory.CreateDirectory(destination);
            return _updateService.Download(info["uuid"], info["cachedLocation"], fileName, long.Parse(info["sizeinbytes"]), checksum, ref destination);
        }

        private static string Sha1(string path)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// A web client whose every download ends with the unexpected end of stream of an
        /// interrupted TLS connection; it records the URLs asked for.
        /// </summary>
        private class InterruptedWebClient : IWebClient
        {
            public readonly List<string> Urls = new List<string>();
            public IWebProxy Proxy { get; set; }
            public ICredentials Credentials { get; set; }

            public void DownloadFile(string url, string downloadFileName)
            {
                Urls.Add(url);
                throw new WebException("The underlying connection was closed.", new IOException("Received an unexpected EOF or 0 bytes from the transport stream."));
            }
        }

        [Fact]
        public void Hello_AnswersBothClients()
        {
            _updateService.Hello();
            _administration.Hello();
        }

        [Fact]
        public void Configuration_IsSavedAndReadBack()
        {
            Configure(c => { c.SisServerUrl = "http://127.0.0.1:18399/sis"; c.LogLevel = 4; });

            IFileCacheServiceAgentConfiguration configuration = _administration.GetConfiguration();
            Assert.True(_administration.IsConfigurationPresent());
            Assert.Equal("http://127.0.0.1:18399/sis", configuration.SisServerUrl);
            Assert.Equal(4, configuration.LogLevel);
            Assert.True(File.Exists(Path.Combine(_fixture.ServiceData, "FileCacheServiceAgentConfiguration.xml")));
        }

        [Fact]
        public void Configuration_OlderOverloadKeepsTheProbeSettings()
        {
            Configure(c => { c.ProxyCacheService = "127.0.0.1:15000@appliance-1"; c.CanBypassProxyCacheService = false; c.BypassProxyCacheServiceTimeoutSeconds = 300; });
            IFileCacheServiceAgentConfiguration before = _administration.GetConfiguration();

            Assert.True(_administration.SetConfiguration(before.CacheLocation, before.CacheSizeInMBs + 1, before.LogLevel, before.Proxy, before.SisServerUrl, before.ApplianceVersion, before.HostApplication, out string error), error);

            IFileCacheServiceAgentConfiguration after = _administration.GetConfiguration();
            Assert.Equal(before.CacheSizeInMBs + 1, after.CacheSizeInMBs);
            Assert.Equal("127.0.0.1:15000@appliance-1", after.ProxyCacheService);
            Assert.False(after.CanBypassProxyCacheService);
            Assert.Equal(300, after.BypassProxyCacheServiceTimeoutSeconds);
        }

        [Fact]
        public void Configuration_WithoutCacheLocationIsRefused()
        {
            IFileCacheServiceAgentConfiguration configuration = _administration.GetConfiguration();
            configuration.CacheLocation = "";
            Assert.False(_administration.SetConfiguration(configuration, out string error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void Caching_SwitchedOffRefusesCallsUntilSwitchedOn()
        {
            try
            {
                Assert.True(_administration.EnableCaching(false, out _));
                Assert.False(_administration.IsCachingEnabled());
                Assert.Throws<FileCacheServiceAgent.Interface.CachingDisabledException>(() => _updateService.Hello());
            }
            finally
            {
                Assert.True(_administration.EnableCaching(true, out _));
            }
            Assert.True(_administration.IsCachingEnabled());
            _updateService.Hello();
        }

        [Fact]
        public void SubmittedUrl_IsCachedListedDescribedAndFetched()
        {
            string url = Publish("update1.bin", 700 * 1024);
            string uuid = Guid.NewGuid().ToString();
            _updateService.Submit(uuid, url, "update1.bin", "Update one", (700 * 1024).ToString(), "KB1", "1.0", "x64", "en", false, false);

            Dictionary<string, string> info = WaitFor(() => _updateService.DownloadInfo(uuid), "isupdatepresent", "true");
            Assert.Contains(uuid, _updateService.ListAllUpdates());
            Assert.Equal("Update one", info["name"]);
            Assert.Equal("KB1", info["kbs"]);
            Assert.Equal((700 * 1024).ToString(), info["sizeinbytes"]);
            Assert.Equal(uuid, _updateService.DownloadInfoByURL(url)["uuid"]);

            Assert.Equal(DownloadStatus.Success, Fetch(info, "update1.bin", info["checksum"], out string destination));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_fixture.WebRoot, "update1.bin")), File.ReadAllBytes(destination));

            _administration.GetStatistics(out bool present, out _, out _, out _, out ulong totalFiles, out _, out ulong usedBytes, out bool full, out ulong allocated, out _, out _, out _, out _);
            Assert.True(present);
            Assert.True(totalFiles >= 1);
            Assert.True(usedBytes >= 700 * 1024);
            Assert.False(full);
            Assert.Equal(_administration.GetConfiguration().CacheSizeInMBs, allocated);
        }

        [Fact]
        public void Download_WithWrongChecksumFailsTheHashCheck()
        {
            Dictionary<string, string> info = Cache("update2.bin", 1000, out _);
            Assert.Equal(DownloadStatus.FAILED_VERIFY_FILE_HASH, Fetch(info, "update2.bin", "0000", out string destination));
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void Download_OfAFileOtherThanTheCachedOneIsRefused()
        {
            Dictionary<string, string> info = Cache("update7.bin", 1000, out _);
            Publish("not-cached.bin", 1000);
            string other = Path.Combine(_fixture.WebRoot, "not-cached.bin");
            string destination = Path.Combine(_fixture.Root, "fetched-other-" + info["uuid"]);
            Directory.CreateDirectory(destination);
            Assert.Equal(DownloadStatus.InvalidLocation, _updateService.Download(info["uuid"], other, "update7.bin", 1000, ref destination));
        }

        [Fact]
        public void MissingUrl_FailsAndIsRequeued()
        {
            string uuid = Guid.NewGuid().ToString();
            _updateService.Submit(uuid, ServiceFixture.WebUrl + "missing.bin", false, false);
            Dictionary<string, string> info = WaitFor(() => _updateService.DownloadInfo(uuid), "downloadFailed", "true");
            Assert.Equal("1", info["downloadAttempts"]);

            _administration.GetStatistics(out _, out _, out _, out _, out _, out ulong failed, out _, out _, out _, out _, out _, out _, out _);
            Assert.True(failed >= 1);

            RemoteAdministration.QueueFailedDownloads();
            WaitFor(() => _updateService.DownloadInfo(uuid), "downloadAttempts", "2");
        }

        [Fact]
        public void WebDownloader_InterruptedHttpsDownloadStaysOnHttps()
        {
            var webClient = new InterruptedWebClient();
            var di = new DownloadInfo(Guid.NewGuid().ToString(), "https://updates.example/update.bin", "0", "");
            var downloader = new WebDownloader(ServiceFixture.Log, webClient, null, new System.IO.Abstractions.FileSystem());

            Assert.False(downloader.DownloadFile(ref di, Path.Combine(_fixture.Root, "interrupted.bin")));
            Assert.NotEmpty(webClient.Urls);
            Assert.All(webClient.Urls, url => Assert.StartsWith("https://", url));
        }

        [Fact]
        public void DownloadUtility_GetsAFileThroughTheService()
        {
            Dictionary<string, string> info = Cache("update3.bin", 5000, out string url);
            string uuid = info["uuid"];

            string localFile = Path.Combine(_fixture.Root, "utility-" + uuid, "update3.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(localFile));
            var downloadUtility = new DownloadUtility(new MspLogT<MspLogTypeDownloadUtility>(), _updateService);
            Assert.Equal(DownloadStatus.Success, downloadUtility.DownloadByURL(uuid, url, localFile));
            Assert.Equal(Sha1(Path.Combine(_fixture.WebRoot, "update3.bin")), Sha1(localFile));
        }

        [Fact]
        public void Probe_ServesTheFileThroughNUSClientPublic()
        {
            Configure(c => { c.ProxyCacheService = "127.0.0.1:15001@probe"; c.CanBypassProxyCacheService = false; });
            Dictionary<string, string> info;
            try
            {
                info = Cache("update4.bin", 300 * 1024, out _, 120);
            }
            finally
            {
                Configure(c => { c.ProxyCacheService = string.Empty; c.CanBypassProxyCacheService = true; });
            }

            var probe = new NUSClientPublic.UpdateService(IPAddress.Loopback, 15001, "probe");
            Assert.Equal("true", probe.DownloadInfo(info["uuid"])["isupdatepresent"]);
            Assert.Equal(Sha1(Path.Combine(_fixture.WebRoot, "update4.bin")), info["checksum"]);
        }

        [Fact]
        public void Relocation_RefusesCallsWhileTheCacheMoves()
        {
            Dictionary<string, string> info = Cache("update5.bin", 2000, out _);
            string uuid = info["uuid"];
            string oldLocation = _administration.GetConfiguration().CacheLocation;
            using (var filler = File.Create(Path.Combine(oldLocation, "filler.bin")))
                filler.SetLength(200L * 1024 * 1024);

            string newLocation = Path.Combine(_fixture.Root, "relocated-" + uuid);
            Configure(c => c.CacheLocation = newLocation);
            Assert.Throws<FileCacheServiceAgent.Interface.CachingRelocationException>(() => _updateService.Hello());

            ServiceFixture.Wait(() => { _updateService.Hello(); return true; }, 60);
            _administration.GetStatistics(out _, out _, out bool? moved, out string message, out _, out _, out _, out _, out _, out _, out _, out _, out _);
            // Mono's remoting hands a bool? out value over with HasValue kept but the value lost,
            // so the message tells the outcome here.
            Assert.True(moved.HasValue);
            Assert.StartsWith("Cache moved", message);
            File.Delete(Path.Combine(newLocation, "filler.bin"));
            info = _updateService.DownloadInfo(uuid);
            Assert.StartsWith(newLocation, info["cachedLocation"]);
            Assert.Equal(DownloadStatus.Success, Fetch(info, "update5.bin", info["checksum"], out _));
        }

        [Fact]
        public void NeededFiles_SharedComponentFromTheSisServerIsCached()
        {
            Directory.CreateDirectory(Path.Combine(_fixture.WebRoot, "PatchManagement"));
            File.WriteAllText(Path.Combine(_fixture.WebRoot, "PatchManagement", "cymevia.cfg"), "global configuration");
            File.WriteAllText(Path.Combine(_fixture.WebRoot, "PatchManagement", "CymeviaConfiguration_details.json"),
                "{\"name\":\"cymevia\",\"fileSize\":\"20\",\"uri\":\"/PatchManagement/cymevia.cfg\",\"version\":\"7\"}");
            Configure(c => c.SisServerUrl = ServiceFixture.WebUrl);

            RemoteAdministration.QueueNeededFileDownload();
            Dictionary<string, string> info = WaitFor(() => _updateService.DownloadInfo("4E91ABA2-C0AC-411F-818C-F244403D3DA7"), "isupdatepresent", "true");
            Assert.Equal("7", info["version"]);
            Assert.Equal("global configuration", File.ReadAllText(info["cachedLocation"]));
        }

        [Fact]
        public void UpdateXElementComparer_RecordWithoutUuidIsNoDuplicate()
        {
            var comparer = new UpdateXElementComparer(ServiceFixture.Log);
            var record = new XElement("Update", new XElement("Uuid", "update-1"), new XElement("Checksum", "c1"));
            Assert.False(comparer.Equals(record, new XElement("Update", new XElement("Checksum", "c1"))));
        }

        [Fact]
        public void SharedComponentClient_WithoutDetailsUrlGivesNoDetails()
        {
            Assert.Null(new SharedComponentClient(ServiceFixture.Log, ServiceFixture.WebUrl, "").GetComponentDetails());
        }

        [Fact]
        public void Submit_OfAFileChangedSinceCachingDownloadsItAgain()
        {
            Dictionary<string, string> info = Cache("update6.bin", 3000, out string url);
            string file = Path.Combine(_fixture.WebRoot, "update6.bin");
            File.WriteAllText(file, "new content");
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(1));

            _updateService.Submit(info["uuid"], url, false, false);
            WaitFor(() => _updateService.DownloadInfo(info["uuid"]), "checksum", Sha1(file));
        }

        /// <summary>
        /// A Utility whose HEAD test reaches the server over no proxy type.
        /// </summary>
        private class UnreachableUtility : Utility
        {
            public override WebHeaderCollection TestHEADWithAllProxyTypes(string uriString, int retry, IMspLog _log)
            {
                return new WebHeaderCollection();
            }
        }

        [Fact]
        public void FileHasChangedSinceLastDownload_UnreachableUrlIsNoChange()
        {
            var update = new FileCacheServiceAgent.Update.Objects.Update(new XElement("Update", new XElement("Url", ServiceFixture.WebUrl + "gone.bin")));
            Assert.False(new UnreachableUtility().FileHasChangedSinceLastDownload(update, ServiceFixture.Log));
        }
    }
}
