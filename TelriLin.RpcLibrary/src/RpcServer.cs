/*
 * Hosts a native RPC endpoint that takes UTF-8 JSON-RPC requests and answers Ping, Version and
 * GetCachedResponse itself. Any other method is routed by its name prefix to a module wrapper
 * loaded in its own AppDomain. Init must run before Start, because it builds the native server
 * that Start hooks and starts. Each call runs OnExecute, then ProcessRequestJson, then
 * ProcessRequest, then RouteRequest. A response larger than the request's PageLength is parked in
 * the static cache and swapped for a CachedResult. The cache, the loaded wrappers and their locks
 * are static, so every instance in the process shares them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using TelriLin.Contracts.Common;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Interop.RpcLibrary;

namespace TelriLin.RpcLibrary
{
	public class RpcServer : IRpcServer
	{
		private readonly IMspLog _logger;

		/// <summary>
		/// Wraps the Contains, Get and Remove sequence in GetCachedResponse and each Add. The
		/// cache's own lock only covers one call at a time.
		/// </summary>
		private static readonly object              ResponseCacheLock = new object();
		private static readonly ResponseCache       ResponseCache     = new ResponseCache();
		private readonly        IFileIoUtility      _fileIoUtility;
		/// <summary>
		/// Each cached entry expires this long after it is added.
		/// </summary>
		private                 TimeSpan            _responseCacheExpiration;
		private                 RpcServerApi        _server;
		private                 RequestHandlerAgentConfiguration Configuration { get; set; }

		/// <summary>
		/// Keyed by route name and shared by all instances. It is read and written only under
		/// LoadedRpcServerApiWrappersLock.
		/// </summary>
		private static IDictionary<string, LoadedRpcServerApiWrapper> LoadedRpcServerApiWrappers { get; } = new Dictionary<string, LoadedRpcServerApiWrapper>();

		private static readonly object LoadedRpcServerApiWrappersLock = new object();
		private const           string FullClassName = "TelriLin.RpcLibrary.RpcServer";

		/// <summary>
		/// A value type, so an entry must be read, changed and written back to the dictionary for a
		/// change to stick.
		/// </summary>
		private struct LoadedRpcServerApiWrapper
		{
			public AppDomain AppDomain { get; set; }
			public IRpcServerApiWrapper RpcServerApiWrapper { get; set; }
			/// <summary>
			/// Number of requests currently using the wrapper. It starts at 1 because a wrapper is
			/// loaded for the request that needs it.
			/// </summary>
			public int NumberOfActiveRequests { get; set; }
		}

		public RpcServer(IMspLogT<MspLogTypeRpcServer> logger, IFileIoUtility fileIoUtility)
		{
			_logger = logger;
			_fileIoUtility = fileIoUtility;
		}

		public RpcServer(IMspLogT<MspLogTypeRpcServer> logger, IFileIoUtility fileIoUtility, WrapperQueue wrapperQueue)
			: this(logger, fileIoUtility)
		{
		}

		public void Init(RequestHandlerAgentConfiguration configuration)
		{
			Init(configuration, RpcAuthentication.RpcC_AuthnDefault);
		}

		/// <summary>
		/// Negotiate authentication also turns on the secure flag for local RPC and named pipes.
		/// </summary>
		public void InitWithAuth(RequestHandlerAgentConfiguration configuration)
		{
			Init(configuration, RpcAuthentication.RpcC_AuthnNegotiate);
		}

		private void Init(RequestHandlerAgentConfiguration configuration, RpcAuthentication authType)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.Init()");

			_logger.Info("Creating RPC Server");
			_logger.Info($"    IId:      {configuration.IId}");
			_logger.Info($"    Protocol: {configuration.Protocol}");
			_logger.Info("    Id:       " + configuration.Id);
			_logger.Info($"    MaxCalls: {configuration.MaxCalls}");
			_logger.Info($"    Response Cache Expiration: {configuration.ResponseCacheSlidingExpiration}");
			_logger.Info("    Routes:");
			foreach (var route in configuration.Routes)
			{
				_logger.Info("        Name: \"" + route.Name + "\", Prefix: \"" + route.Prefix + "\", Assembly: \"" + route.Assembly + "\", Type: \"" + route.Type + "\", Config File: \"" + route.ConfigurationFile + "\", Application Base: \"" + route.ApplicationBase + "\"");
			}

			Configuration = configuration;

			var useIpTcp = configuration.Protocol == RpcProtocol.Ncacn_ip_tcp;
			
			var secureLocalRpc = authType == RpcAuthentication.RpcC_AuthnNegotiate;
			_server = new RpcServerApi(configuration.IId, configuration.MaxCalls, 0xFFFF, useIpTcp, secureLocalRpc);

			// Exactly one protocol is registered. An unknown value throws after _server has been
			// created but before authentication is added.
			switch (configuration.Protocol)
			{
				case RpcProtocol.Ncacn_ip_tcp:
					// TCP is always registered with the secure flag off, even under Negotiate.
					_server.AddProtocol(RpcProtseq.ncacn_ip_tcp, configuration.Id, configuration.MaxCalls, false);
					break;
				case RpcProtocol.Ncalrpc:
					_server.AddProtocol(RpcProtseq.ncalrpc, configuration.Id, configuration.MaxCalls, secureLocalRpc);
					break;
				case RpcProtocol.Pipes:
					_server.AddProtocol(RpcProtseq.ncacn_np, configuration.Id, configuration.MaxCalls, secureLocalRpc);
					break;
				default:
					throw new InvalidOperationException($"Uknown protocol {configuration.Protocol}");
			}
			_server.AddAuthentication(authType);

			// The configured value is in seconds, so 300 gives an expiration of five minutes.
			_responseCacheExpiration = new TimeSpan(0, 0, configuration.ResponseCacheSlidingExpiration);

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.Init()");
		}

		/// <summary>
		/// Any failure is logged and not rethrown, so callers are not told that listening failed.
		/// The handler is attached before listening so no call can arrive without one.
		/// </summary>
		public void Start()
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.Start()");

			try
			{
				_server.OnExecute += OnExecute;
				_server.StartListening();
				_logger.Info("RPC Server started");
			}
			catch (Exception ex)
			{
				_logger.Error("Error when starting RPC Server", ex);
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.Start()");
		}

		/// <summary>
		/// Wrappers are stopped before the listener, and every domain is unloaded afterwards
		/// whatever its active count. The lock is not held across StopListening, so in-flight
		/// requests can still take it in ReleaseRpcServerApiWrapper.
		/// </summary>
		public void Stop()
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.Stop()");

			lock (LoadedRpcServerApiWrappersLock)
			{
				StopRpcServerApiWrappers();
			}
			_server.StopListening();
			_logger.Info("RPC Server stopped");
			
			lock (LoadedRpcServerApiWrappersLock)
			{
				UnloadRpcServerApiWrappers(false);
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.Stop()");
		}

		/// <summary>
		/// Called by the native server for each call. It receives UTF-8 JSON bytes and returns
		/// UTF-8 JSON bytes.
		/// </summary>
		private byte[] OnExecute(IRpcClientInfo client, byte[] bytes)
		{
			_logger.Debug($"Enter >>> {FullClassName}.OnExecute({client}, {bytes.Length})");

			var requestJson = Encoding.UTF8.GetString(bytes);
			var response = ProcessRequestJson(requestJson);

			_logger.Debug($"Exit  <<< {FullClassName}.OnExecute({client}, {bytes.Length})");
			return response;
		}

		private byte[] ProcessRequestJson(string requestJson)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.ProcessRequestJson()");

			_logger.Info("Request: " + GetRequestJsonForLog(requestJson));

			JsonRpc20Response response;
			// ReSharper disable once TooWideLocalVariableScope
			string id = Guid.NewGuid().ToString(); // default id in case we cannot parse the request
			// A request that cannot be parsed keeps int.MaxValue, so its error response is never
			// cached.
			int maxPageLength = int.MaxValue;
			try
			{
				var request = JsonConvert.DeserializeObject<JsonRpc20Request>(requestJson);
				
				// if we can parse the request, use its id
				id = request.Id;
				maxPageLength = request.PageLength;
				response = ProcessRequest(request);
			}
			catch (Exception ex)
			{
				_logger.Error("Error when processing request", ex);
				// Exceptions from ProcessRequest also end up here and are reported as
				// ParseErrorRpc. The fallback GUID is used only when parsing failed before the id
				// was read.
				response = new JsonRpc20Response(id, new JsonRpc20Error(JsonRpc20ErrorCode.ParseErrorRpc, ex.Message, ex.ToString()));
			}

			var responseBytes = ConvertResponseToByteArray(response);
			var bytesTotal = responseBytes.Length;
			// The comparison is strict, so a response of exactly maxPageLength bytes is sent
			// whole. The cache is keyed by a new random id that only this caller is told, not by
			// the request id, which callers choose and may repeat.
			if (bytesTotal > maxPageLength)
			{
				_logger.Debug($"Response is longer than max page length ({bytesTotal} >= {maxPageLength}), sending CachedResult");
				var cacheId = Guid.NewGuid().ToString();
				// Shares its lock with the GetCachedResponse branch.
				lock (ResponseCacheLock)
				{
					_logger.Debug("Adding cache entry " + cacheId);
					ResponseCache.Add(cacheId, response, _responseCacheExpiration);
				}

				// The client receives only the cache id and the full byte count. For example, a
				// 50000-byte response with PageLength 4096 becomes CachedResult(cacheId, 50000).
				response = new JsonRpc20Response(id, new JsonRpc20CachedResult(cacheId, bytesTotal));
				// The small replacement response is not checked against maxPageLength again.
				responseBytes = ConvertResponseToByteArray(response);
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.ProcessRequestJson()");
			return responseBytes;
		}

		private static string GetRequestJsonForLog(string requestJson)
		{
			// Line breaks are removed first so the log stays on one line. Text after "password="
			// or "Password=" up to the next double quote is masked, so password=xyz" logs as
			// password=*****".
			return Regex.Replace(requestJson.Replace("\r\n", string.Empty), @"(?<=[p|P]assword=)(.+?)(?=\"")", "*****");
		}

		/// <summary>
		/// Built-in names are matched exactly; every other method goes to RouteRequest.
		/// </summary>
		private JsonRpc20Response ProcessRequest(JsonRpc20Request request)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.ProcessRequest()");

			_logger.InfoFormat("Processing request for method " + request.Method + " (id = " + request.Id + ")");

			JsonRpc20Response response;

			switch (request.Method)
			{
				case "RpcServer.Ping":
				{
					response = new JsonRpc20Response(request.Id, "OK");
					break;
				}

				case "RpcServer.Version":
				{
					// Reports the version of the assembly that contains this class.
					var result = Assembly.GetExecutingAssembly().GetName().Version.ToString();
					response = new JsonRpc20Response(request.Id, result);
					break;
				}

				case "RpcServer.GetCachedResponse":
				{
					// Holding one lock over the check, read and delete hands each entry to one
					// caller only. A second fetch of the same id, or a fetch after expiry, gets
					// the error branch.
					lock (ResponseCacheLock)
					{
						string cacheId = GetCacheIdFromParams(request);
						if (ResponseCache.Contains(cacheId))
						{
							response = ResponseCache.GetCacheItem(cacheId);

							_logger.Debug("Deleting cache entry " + cacheId);
							ResponseCache.Remove(cacheId);
						}
						else
						{
							// The error data carries the cache id that was asked for.
							response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.InternalErrorServer, "Cannot get cached response with id " + cacheId, cacheId));
						}
					}

					break;
				}

				default:
				{
					response = RouteRequest(request);
					break;
				}
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.ProcessRequest()");

			return response;
		}

		/// <summary>
		/// A missing cacheId parameter yields an empty string. That matches no entry, because cache
		/// keys are new GUID strings.
		/// </summary>
		private static string GetCacheIdFromParams(JsonRpc20Request request)
		{
			string cacheId = string.Empty;

			var requestParams = request.GetParams();
			if (requestParams.ContainsKey("cacheId"))
			{
				cacheId = requestParams["cacheId"];
			}

			return cacheId;
		}

		private JsonRpc20Response RouteRequest(JsonRpc20Request request)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.RouteRequest(\"" + request.Method + "\")");

			JsonRpc20Response response = null;
			// Takes the first route in configuration order whose prefix starts the method name. If
			// the prefixes "Mod" and "ModA" are listed in that order, "ModA.Get" goes to "Mod".
			// With no configuration no route is found.
			var wrapperServerRoute = Configuration?.Routes.FirstOrDefault(c => request.Method.StartsWith(c.Prefix));
			if (wrapperServerRoute != null)
			{
				try
				{
					// The request is serialized with default Json.NET settings and passed across
					// the domain boundary as a string. The wrapper answers with a JSON string.
					response = JsonConvert.DeserializeObject<JsonRpc20Response>(GetRpcServerApiWrapper(wrapperServerRoute).Execute(JsonConvert.SerializeObject(request)));
				}
				catch (Exception ex)
				{
					_logger.Error("Error when routing message to a module: " + ex.Message, ex);
					response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.InternalErrorServer, ex.Message, ex.ToString()));
				}
				finally
				{
					// Runs even when loading failed. The release step checks that the route's
					// entry exists before changing it.
					ReleaseRpcServerApiWrapper(wrapperServerRoute);
				}
			}
			else
			{
				_logger.Warn("Cannot find module for method \"" + request.Method + "\"");
				response = new JsonRpc20Response(request.Id, new JsonRpc20Error(JsonRpc20ErrorCode.InternalErrorServer, "Cannot find module for method \"" + request.Method + "\".", string.Empty));
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.RouteRequest(\"" + request.Method + "\")");

			return response;
		}

		/// <summary>
		/// On first use this verifies the assembly's signature, creates a domain from the route's
		/// ApplicationBase and ConfigurationFile, and unwraps a proxy to the route's type. Later
		/// calls only raise the active count. Every call must be paired with
		/// ReleaseRpcServerApiWrapper.
		/// </summary>
		private IRpcServerApiWrapper GetRpcServerApiWrapper(RpcServerRoute route)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.GetRpcServerApiWrapper(\"" + route.Name + "\")");

			lock (LoadedRpcServerApiWrappersLock)
			{
				if (!LoadedRpcServerApiWrappers.ContainsKey(route.Name))
				{
					var fullPath = Path.Combine(route.ApplicationBase, route.Assembly + ".dll");
					// The trust check runs before any domain exists. Its SecurityException is
					// turned into an error response by RouteRequest.
					if (!_fileIoUtility.VerifyCompanyTrust(fullPath))
					{
						throw new SecurityException("The assembly " + route.Assembly + " doesn't have valid digital signature!");
					}

					_logger.Debug("Loading AppDomain " + route.Name + "...");
					var setup = new AppDomainSetup {ConfigurationFile = route.ConfigurationFile, ApplicationBase = route.ApplicationBase};
					var appDomain = AppDomain.CreateDomain(route.Name, AppDomain.CurrentDomain.Evidence, setup);
					
					IRpcServerApiWrapper rpcServerApiWrapper;
					try
					{
						rpcServerApiWrapper = (IRpcServerApiWrapper)appDomain.CreateInstanceAndUnwrap(route.Assembly, route.Type);
					}
					catch
					{
						// A type that cannot be created or is no IRpcServerApiWrapper is not kept, and
						// its domain is unloaded.
						AppDomain.Unload(appDomain);
						throw;
					}
					LoadedRpcServerApiWrappers.Add(route.Name,
						new LoadedRpcServerApiWrapper
							{AppDomain = appDomain, RpcServerApiWrapper = rpcServerApiWrapper, NumberOfActiveRequests = 1});
				}
				else
				{
					var loadedWrapper = LoadedRpcServerApiWrappers[route.Name];
					loadedWrapper.NumberOfActiveRequests++;
					LoadedRpcServerApiWrappers[route.Name] = loadedWrapper;
					_logger.Debug($"Increasing number of active requests for AppDomain {route.Name} to {LoadedRpcServerApiWrappers[route.Name].NumberOfActiveRequests}...");
				}

				_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.GetRpcServerApiWrapper(\"" + route.Name + "\")");

				// The proxy is used after the lock is released. Only the active count keeps its
				// domain from being unloaded while Execute runs.
				return LoadedRpcServerApiWrappers[route.Name].RpcServerApiWrapper;
			}
		}

		/// <summary>
		/// Lowers the route's count. When unloading after each request is enabled, it then unloads
		/// every wrapper with no active requests, not only this route's.
		/// </summary>
		private void ReleaseRpcServerApiWrapper(RpcServerRoute route)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.ReleaseRpcServerApiWrapper(\"" + route.Name + "\")");

			lock (LoadedRpcServerApiWrappersLock)
			{
				if (LoadedRpcServerApiWrappers.ContainsKey(route.Name))
				{
					var loadedWrapper = LoadedRpcServerApiWrappers[route.Name];
					loadedWrapper.NumberOfActiveRequests--;
					LoadedRpcServerApiWrappers[route.Name] = loadedWrapper;
					_logger.Debug($"Decreasing number of active requests for AppDomain {route.Name} to {LoadedRpcServerApiWrappers[route.Name].NumberOfActiveRequests}...");
				}

				// Only TriStateBoolean.True unloads; other values keep domains loaded for reuse.
				if (Configuration.UnloadModuleAppDomainAfterEachRequest == TriStateBoolean.True)
				{
					UnloadRpcServerApiWrappers(true);
				}
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.ReleaseRpcServerApiWrapper(\"" + route.Name + "\")");
		}

		/// <summary>
		/// Called under the wrappers lock. Each wrapper is stopped separately, so one failure does
		/// not skip the rest.
		/// </summary>
		private void StopRpcServerApiWrappers()
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.StopRpcServerApiWrappers()");

			foreach (var key in LoadedRpcServerApiWrappers.Keys.ToArray())
			{
				var rpcServerApiWrapper = LoadedRpcServerApiWrappers[key];
				try
				{
					_logger.Debug("Stopping RpcServerApiWrapper in AppDomain " + key + "...");
					rpcServerApiWrapper.RpcServerApiWrapper.Stop();
					_logger.Debug("RpcServerApiWrapper in AppDomain " + key + " stopped");
				}
				catch (Exception ex)
				{
					_logger.Error("Error when stopping RpcServerApiWrapper in AppDomain " + key + ": " + ex.Message, ex);
				}
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.StopRpcServerApiWrappers()");
		}

		/// <summary>
		/// When the flag is false every domain is unloaded. When it is true and the counts are A =
		/// 0 and B = 2, only A is unloaded. Keys are copied first because entries are removed
		/// inside the loop.
		/// </summary>
		private void UnloadRpcServerApiWrappers(bool onlyWithoutActiveRequests)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.UnloadRpcServerApiWrappers()");

			foreach (var key in LoadedRpcServerApiWrappers.Keys.ToArray())
			{
				var rpcServerApiWrapper = LoadedRpcServerApiWrappers[key];
				if (!onlyWithoutActiveRequests || rpcServerApiWrapper.NumberOfActiveRequests < 1)
				{
					rpcServerApiWrapper.RpcServerApiWrapper = null;
					_logger.Debug("Unloading AppDomain " + key + "...");
					try
					{
						AppDomain.Unload(rpcServerApiWrapper.AppDomain);
						_logger.Debug("AppDomain " + key + " unloaded");
					}
					catch (Exception ex)
					{
						// A failed unload is only logged. The entry is still removed, so the next
						// request for the route loads a new domain.
						_logger.Error("Cannot unload AppDomain " + key + ": " + ex.Message, ex);
					}
					rpcServerApiWrapper.AppDomain = null;
					LoadedRpcServerApiWrappers.Remove(key);
				}
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.UnloadRpcServerApiWrappers()");
		}

		/// <summary>
		/// Uses the same serializer settings as the client's encoder. At most 300 characters are
		/// logged, with "..." added whenever the length reaches 300, including exactly 300.
		/// </summary>
		private byte[] ConvertResponseToByteArray(JsonRpc20Response response)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcServer.ConvertResponseToByteArray()");

			var contractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { OverrideSpecifiedNames = false } };
			var sendString = JsonConvert.SerializeObject(response, new JsonSerializerSettings { ContractResolver = contractResolver, Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore });

			if (_logger.IsInfoEnabled)
			{
				var responseToLog = sendString.Replace("\r\n", string.Empty);
				var lengthTotal = Math.Min(responseToLog.Length, 300);
				responseToLog = responseToLog.Substring(0, lengthTotal) + (lengthTotal == 300 ? "..." : string.Empty);
				_logger.Info("Response: " + responseToLog);
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcServer.ConvertResponseToByteArray()");

			// This UTF-8 byte length is the figure compared against PageLength.
			return Encoding.UTF8.GetBytes(sendString);
		}

		/// <summary>
		/// Releases the native server only. Module domains are unloaded by Stop, not here.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_server?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
