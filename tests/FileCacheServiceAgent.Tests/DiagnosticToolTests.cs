using System;
using System.Collections.Generic;
using System.IO;
using FileCacheServiceAgent.DiagnosticTool;
using FileCacheServiceAgent.Interface.Client;
using TelriLin.Contracts.FileCacheServiceAgent;
using Xunit;

namespace FileCacheServiceAgent.Tests
{
    /// <summary>
    /// The diagnostic tool's non-WPF classes and the client calls its jobs make (WPF does not run
    /// here).
    /// </summary>
    [Collection("Service")]
    public class DiagnosticToolTests
    {
        private readonly ServiceFixture _fixture;
        private readonly UpdateService _updateService = new UpdateService(ServiceFixture.Log);

        public DiagnosticToolTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void SubmitInfo_ReachesTheServiceWithAllFieldsAndComesBackAsUpdateInfo()
        {
            File.WriteAllBytes(Path.Combine(_fixture.WebRoot, "tool.cab"), new byte[4096]);
            // As the tool's submit form fills it, and submitted as its OnSubmit does.
            var submitInfo = new SubmitInfo(1)
            {
                UUID = Guid.NewGuid().ToString(),
                URL = ServiceFixture.WebUrl + "tool.cab",
                Filename = "tool.cab",
                SizeNeededInBytes = "4096",
                Name = "Tool update",
                Kbs = "KB4242",
                Version = "2.0",
                Architecture = "x86",
                Language = "de",
            };
            _updateService.Submit(submitInfo.UUID, submitInfo.URL, submitInfo.Filename, submitInfo.Name, submitInfo.SizeNeededInBytes, submitInfo.Kbs, submitInfo.Version, submitInfo.Architecture, submitInfo.Language, submitInfo.Recache, submitInfo.isPatchFile);

            Dictionary<string, string> info = null;
            ServiceFixture.Wait(() => (info = _updateService.DownloadInfo(submitInfo.UUID)).ContainsKey("checksum"), 60);
            Assert.Equal("2.0", info["version"]);
            Assert.Equal("x86", info["architecture"]);
            Assert.Equal("de", info["language"]);

            var updateInfo = new UpdateInfo(3, info);
            Assert.True(updateInfo.UpdatePresent);
            Assert.Equal("3", updateInfo.Count);
            Assert.Equal(submitInfo.UUID, updateInfo.Uuid);
            Assert.Equal("Tool update", updateInfo.Name);
            Assert.Equal("KB4242", updateInfo.KBs);
            Assert.Equal("tool.cab", updateInfo.Filename);
            Assert.Equal("4096", updateInfo.SizeInBytes);
            Assert.Equal(info["cachedLocation"], updateInfo.CachedLocation);
            Assert.Equal(info["checksum"], updateInfo.Checksum);
        }

        [Fact]
        public void Download_ReturnsTheStatusesTheToolShows()
        {
            string destination = _fixture.Root;
            Assert.Equal(DownloadStatus.InvalidCacheLocation,
                _updateService.Download(Guid.NewGuid().ToString(), Path.Combine(_fixture.Root, "no-such-file"), "x.bin", 10, "", ref destination));

            destination = Path.Combine(_fixture.Root, "no-such-folder");
            Assert.Equal(DownloadStatus.DestinationNotAvailable,
                _updateService.Download(Guid.NewGuid().ToString(), Path.Combine(_fixture.Root, "no-such-file"), "x.bin", 10, "", ref destination));
        }
    }
}
