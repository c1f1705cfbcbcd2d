using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TelriLin.Contracts.Common;
using TelriLin.Contracts.Common.RegistryTools;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Logging;
using Xunit;

namespace TelriLin.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void NormalizedVersion_ParsesAndCompares()
        {
            var v = new NormalizedVersion("1.2.3");
            Assert.Equal("1.2.3", v.ToString());
            Assert.True(new NormalizedVersion("1.2") == new NormalizedVersion("1.2.0.0"));
            Assert.True(new NormalizedVersion("1.2.3") < new NormalizedVersion("1.10"));
            Assert.True(new NormalizedVersion("2.0") > null);
            Assert.False(new NormalizedVersion("2.0") == null);
            Assert.Equal("1", new NormalizedVersion("1.2.3.4", 1).ToString());
            Assert.Throws<ArgumentOutOfRangeException>(() => new NormalizedVersion("1.2", 5));
            Assert.Contains(new NormalizedVersion("1.2.0.0"), new HashSet<NormalizedVersion> { new NormalizedVersion("1.2") });
            Assert.True(new NormalizedVersion("1.2.3").Equals(new NormalizedVersion("1.2.4"), 2));
        }

        [Fact]
        public void WindowsReleaseId_SplitsAndOrders()
        {
            var id = new WindowsReleaseId("21H2");
            Assert.Equal("21", id.Year);
            Assert.Equal("H2", id.Season);
            Assert.True(new WindowsReleaseId("1909") < new WindowsReleaseId("20H2"));
            Assert.True(new WindowsReleaseId("12345").IsNullOrEmpty());
            Assert.Equal(@"Ver((?:\d{4}|2\d{1}H\d{1}))", WindowsReleaseId.BuildRegexPattern("Ver(RELEASE_ID_PATTERN)"));
            Assert.DoesNotMatch(WindowsReleaseId.BuildRegexPattern("^Ver RELEASE_ID_PATTERN$"), "Ver 1909 extra");
        }

        [Fact]
        public void RegistryEntry_DescribesItself()
        {
            var entry = new RegistryEntry(RegistryEntryHive.LocalMachine, @"Software\X", "Ver", 1, RegistryEntryDataType.DWord);
            Assert.Equal(@"HKEY_LOCAL_MACHINE\Software\X\Ver\1|[type=DWord]", entry.ToFullString());
            Assert.Equal(@"HKEY_LOCAL_MACHINE\Software\X\Ver", entry.ToString());
            Assert.Throws<NotImplementedException>(() => RegistryHives.GetHiveId("HKXX"));
        }

        [Fact]
        public void JsonRpcRequest_ReadsNameValueParameters()
        {
            var request = JsonConvert.DeserializeObject<JsonRpc20Request>(
                "{\"method\":\"AM.Ping\",\"params\":[\"a = 1\",\"b=x=y\",\"novalue\",\"\"]}");
            var p = request.GetParams();
            Assert.Equal(2, p.Count);
            Assert.Equal("1", p["a"]);
            Assert.Equal("x=y", p["b"]);
            Assert.Empty(new JsonRpc20Request("m", new { a = 1 }).GetParams());
        }

        [Fact]
        public void JsonRpcResponse_RoutesResultByType()
        {
            var error = new JsonRpc20Response("1", new JsonRpc20Error(JsonRpc20ErrorCode.ParseErrorRpc, "bad", null));
            Assert.Null(error.Result);
            Assert.Equal(-32700, (int)error.Error.Code);
            var cached = new JsonRpc20Response("2", new JsonRpc20CachedResult("c", 5));
            Assert.NotNull(cached.CachedResult);
            var plain = new JsonRpc20Response("3", "OK");
            Assert.Equal("OK", plain.Result);
            Assert.Equal("2.0", plain.Jsonrpc);
        }

        [Fact]
        public void MspLog_WritesToItsDefaultFile()
        {
            IMspLog log = new MspLogT<MspLogTypePerun>();
            string marker = Guid.NewGuid().ToString();
            log.InfoFormat("marker {0}", marker);
            log.Debug("not written at the default level " + marker);
            string file = Path.Combine(Path.GetTempPath(), "TelriLin", "Logs", AppDomain.CurrentDomain.FriendlyName + ".log");
            string text = File.ReadAllText(file);
            Assert.Contains("MspLogTypePerun - marker " + marker, text);
            Assert.DoesNotContain("not written at the default level " + marker, text);
        }
    }
}
