using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Interop.RpcLibrary;
using TelriLin.Logging;
using TelriLin.RpcLibrary;
using Xunit;

namespace TelriLin.Tests
{
    /// <summary>
    /// A module as the server's callers hand one in: answers with its params and its AppDomain.
    /// </summary>
    public class EchoModule : MarshalByRefObject, IRpcServerApiWrapper
    {
        public string Execute(string requestJson)
        {
            var request = JsonConvert.DeserializeObject<JsonRpc20Request>(requestJson);
            var result = new Dictionary<string, string>(request.GetParams()) { ["domain"] = AppDomain.CurrentDomain.FriendlyName };
            return JsonConvert.SerializeObject(new JsonRpc20Response(request.Id, result));
        }

        public void Stop()
        {
        }
    }

    /// <summary>
    /// One server over TCP with two module routes, one over a named pipe as the agent service starts it.
    /// </summary>
    public class RpcServerFixture : IDisposable
    {
        public const string Port = "18101";
        public readonly string PipeId = @"\pipe\TelriLinTests-" + Guid.NewGuid().ToString("N");
        public readonly Guid IId = new RequestHandlerAgentConfiguration().IId;
        public readonly string EmptyDir = Path.Combine(Path.GetTempPath(), "RpcTests-" + Guid.NewGuid());
        private readonly RpcServer _tcpServer;
        private readonly RpcServer _pipeServer;

        public RpcServerFixture()
        {
            Directory.CreateDirectory(EmptyDir);
            var io = new FileIoUtility(new MspLog("RpcTests"));
            var tcp = new RequestHandlerAgentConfiguration { Protocol = RpcProtocol.Ncacn_ip_tcp, Id = Port };
            tcp.Routes.Add(Route("EchoModule", "Test.", AppDomain.CurrentDomain.BaseDirectory));
            tcp.Routes.Add(Route("Unsigned", "Unsigned.", EmptyDir));
            _tcpServer = new RpcServer(new MspLogT<MspLogTypeRpcServer>(), io);
            _tcpServer.Init(tcp);
            _tcpServer.Start();

            _pipeServer = new RpcServer(new MspLogT<MspLogTypeRpcServer>(), io, new WrapperQueue(new MspLog("RpcTests"), io));
            _pipeServer.InitWithAuth(new RequestHandlerAgentConfiguration { Id = PipeId });
            _pipeServer.Start();
        }

        private static RpcServerRoute Route(string name, string prefix, string applicationBase)
        {
            return new RpcServerRoute { Name = name, Prefix = prefix, ApplicationBase = applicationBase, Assembly = typeof(EchoModule).Assembly.GetName().Name, Type = typeof(EchoModule).FullName };
        }

        public void Dispose()
        {
            _tcpServer.Stop();
            _tcpServer.Dispose();
            _pipeServer.Stop();
            _pipeServer.Dispose();
            Directory.Delete(EmptyDir, true);
        }
    }

    public class RpcTests : IClassFixture<RpcServerFixture>
    {
        private readonly RpcServerFixture _server;
        private readonly RpcClient _client;

        public RpcTests(RpcServerFixture server)
        {
            _server = server;
            _client = new RpcClient(new MspLogT<MspLogTypeRpcServer>(), server.IId, RpcProtocol.Ncacn_ip_tcp, "127.0.0.1", RpcServerFixture.Port);
        }

        private static T Bounded<T>(Func<T> call)
        {
            var task = Task.Run(call);
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), "the RPC call did not end within 60 s");
            return task.Result;
        }

        private JsonRpc20Response Call(string method, params string[] parameters)
        {
            return Bounded(() => _client.Execute(new JsonRpc20Request(method, parameters)));
        }

        [Fact]
        public void PingAndVersion_AnsweredOverTcpAndPipes()
        {
            Assert.Equal("OK", Call("RpcServer.Ping").Result);
            Assert.Equal(typeof(RpcServer).Assembly.GetName().Version.ToString(), Call("RpcServer.Version").Result);

            using (var pipeClient = new RpcClient(new MspLogT<MspLogTypeRpcServer>(), _server.IId, RpcProtocol.Pipes, null, _server.PipeId))
            {
                Assert.Equal("OK", Bounded(() => pipeClient.Execute(new JsonRpc20Request("RpcServer.Ping", null))).Result);
            }
        }

        [Fact]
        public void Method_IsRoutedToItsModuleInItsOwnAppDomain()
        {
            var response = Call("Test.Echo", "name=value");

            Assert.Null(response.Error);
            var result = (JObject)response.Result;
            Assert.Equal("value", (string)result["name"]);
            Assert.Equal("EchoModule", (string)result["domain"]);
            Assert.NotEqual(AppDomain.CurrentDomain.FriendlyName, (string)result["domain"]);
        }

        [Fact]
        public void OversizedAnswer_IsCachedAndFetchedBack()
        {
            var text = new string('x', 5000);

            // On the wire the server sends only the cache reference.
            var request = new JsonRpc20Request("Test.Echo", new[] { "text=" + text }) { PageLength = 1000 };
            var raw = new RpcClientApi(_server.IId, RpcProtseq.ncacn_ip_tcp, "127.0.0.1", RpcServerFixture.Port);
            JObject Send() => JObject.Parse(Encoding.UTF8.GetString(Bounded(() => raw.Execute(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request))))));
            var first = Send();
            Assert.Null(first["result"]);
            var cacheId = (string)first["cachedResult"]["cacheId"];
            var size = (int)first["cachedResult"]["resultSize"];
            Assert.True(size > 5000);

            // The same request id again is cached apart, and the request id fetches neither.
            Assert.NotEqual(cacheId, (string)Send()["cachedResult"]["cacheId"]);
            Assert.Equal(JsonRpc20ErrorCode.InternalErrorServer, Call("RpcServer.GetCachedResponse", "cacheId=" + request.Id).Error.Code);

            var cached = Bounded(() => _client.Execute(new JsonRpc20Request("RpcServer.GetCachedResponse", new[] { "cacheId=" + cacheId }) { PageLength = size }));
            Assert.Equal(text, (string)((JObject)cached.Result)["text"]);
            // A cached answer is handed out once.
            Assert.Equal(JsonRpc20ErrorCode.InternalErrorServer, Call("RpcServer.GetCachedResponse", "cacheId=" + cacheId).Error.Code);

            // RpcClient fetches it by itself.
            var response = Bounded(() => _client.Execute(new JsonRpc20Request("Test.Echo", new[] { "text=" + text }) { PageLength = 1000 }));
            Assert.Null(response.CachedResult);
            Assert.Equal(text, (string)((JObject)response.Result)["text"]);
        }

        [Fact]
        public void ResponseCache_TakesAnIdAgainAfterItsEntryExpired()
        {
            var cache = new ResponseCache();
            cache.Add("1", new JsonRpc20Response("1", "old"), TimeSpan.FromMilliseconds(100));
            Thread.Sleep(300);

            cache.Add("1", new JsonRpc20Response("1", "new"), TimeSpan.FromMinutes(1));
            Assert.Equal("new", cache.GetCacheItem("1").Result);
        }

        [Fact]
        public void UnknownMethodAndMissingServer_AnswerErrors()
        {
            var response = Call("Nobody.Method");
            Assert.Equal(JsonRpc20ErrorCode.InternalErrorServer, response.Error.Code);
            Assert.Contains("Cannot find module", response.Error.Message);

            using (var client = new RpcClient(new MspLogT<MspLogTypeRpcServer>(), _server.IId, RpcProtocol.Ncacn_ip_tcp, "127.0.0.1", "18199"))
            {
                Assert.Equal(JsonRpc20ErrorCode.InternalErrorRpc, Bounded(() => client.Execute(new JsonRpc20Request("RpcServer.Ping", null))).Error.Code);
            }
        }

        [Fact]
        public void UntrustedModule_IsNotLoaded()
        {
            // The module file is not in the route's folder, so the trust check refuses it.
            var response = Call("Unsigned.Echo");

            Assert.Equal(JsonRpc20ErrorCode.InternalErrorServer, response.Error.Code);
            Assert.Contains("doesn't have valid digital signature", response.Error.Message);
        }
    }
}
