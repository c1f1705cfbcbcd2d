/*
 * Sends JSON-RPC requests to a server over a native RPC binding and returns the decoded response.
 * The constructor maps the RpcProtocol to a protocol sequence and opens the client. Execute turns
 * the request into camelCase UTF-8 JSON, calls the native client and parses the reply. When the
 * reply is a CachedResult, Execute makes one more call to fetch the full stored response. Failures
 * come back as error responses rather than exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Net;
using System.Text;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Interop.RpcLibrary;
using RpcProtseq = TelriLin.Interop.RpcLibrary.RpcProtseq;

namespace TelriLin.RpcLibrary
{
	public class RpcClient : IRpcClient
	{
		private readonly IMspLog _logger;
		private const string FullClassName = "TelriLin.RpcLibrary.RpcClient";

		/// <summary>
		/// Owned by this instance and released in Dispose.
		/// </summary>
		private readonly RpcClientApi _client;

		public RpcClient(IMspLogT<MspLogTypeRpcServer> logger, Guid iid, RpcProtocol protocol, string server, string id)
		{
			_logger = logger;

			_logger.Debug($@"Enter >>> {FullClassName}..ctor(""{iid}"", ""{protocol}"", ""{server}"", ""{id}"")");
			_logger.Info($@"Starting RPC Client [ IId = {iid}, Protocol = ""{protocol}"", Server = ""{server}"", Id = ""{id}""]");

			// Pipes maps to named pipes (ncacn_np), as on the server; the rest, other than
			// Ncacn_ip_tcp, map to local RPC (ncalrpc).
			var protSeq = protocol == RpcProtocol.Ncacn_ip_tcp ? RpcProtseq.ncacn_ip_tcp : protocol == RpcProtocol.Pipes ? RpcProtseq.ncacn_np : RpcProtseq.ncalrpc;
			_client = new RpcClientApi(iid, protSeq, server, id);

			_logger.Debug($@"Exit  <<< {FullClassName}..ctor(""{iid}"", ""{protocol}"", ""{server}"", ""{id}"")");
		}

		/// <summary>
		/// Forwards the arguments unchanged to the native client.
		/// </summary>
		public void AuthenticateAs(string serverPrincipalName, NetworkCredential credentials, RpcProtectionLevel level, params RpcAuthentication[] authTypes)
		{
			_client.AuthenticateAs(serverPrincipalName, credentials, level, authTypes);
		}

		public JsonRpc20Response Execute(object request)
		{
			_logger.Debug("Enter >>> TelriLin.RpcLibrary.RpcClient.Execute()");

			var response = GetResponse(request);
			// The server sets CachedResult when the serialized response is larger than the
			// request's PageLength. Asking again with PageLength equal to ResultSize lets the
			// stored response come back whole, since the server only caches when the size is
			// strictly greater: 50000 > 50000 is false.
			if (response.CachedResult != null)
			{
				// The cache id is sent as a single "name=value" string parameter.
				var cachedResponseRequest = new JsonRpc20Request("RpcServer.GetCachedResponse", new[] {"cacheId=" + response.CachedResult.CacheId}) {PageLength = response.CachedResult.ResultSize};
				response = GetResponse(cachedResponseRequest);
			}

			_logger.Debug("Exit  <<< TelriLin.RpcLibrary.RpcClient.Execute()");

			return response;
		}

		private JsonRpc20Response GetResponse(object request)
		{
			JsonRpc20Response response;

			try
			{
				var requestBytes = EncodeRequestToByteArray(request);
				response = DecodeResponseFromByteArray(_client.Execute(requestBytes));
			}
			catch (Exception ex)
			{
				// Encoding, transport and decoding failures all land here. The result has an empty
				// id and code InternalErrorRpc, with the full exception text as data, so callers
				// must check the error field instead of catching.
				response = new JsonRpc20Response(string.Empty, new JsonRpc20Error(JsonRpc20ErrorCode.InternalErrorRpc, ex.Message, ex.ToString()));
			}

			return response;
		}

		private static byte[] EncodeRequestToByteArray(object request)
		{
			// CamelCase naming that keeps explicitly specified names, omits nulls and indents
			// output. These are the same settings the server uses for its responses.
			var contractResolver = new DefaultContractResolver {NamingStrategy = new CamelCaseNamingStrategy {OverrideSpecifiedNames = false}};
			var sendString = JsonConvert.SerializeObject(request, new JsonSerializerSettings {ContractResolver = contractResolver, Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore});
			return Encoding.UTF8.GetBytes(sendString);
		}

		private static JsonRpc20Response DecodeResponseFromByteArray(byte[] resultBytes)
		{
			return JsonConvert.DeserializeObject<JsonRpc20Response>(Encoding.UTF8.GetString(resultBytes));
		}

		/// <summary>
		/// Only the disposing path does work. There is no finalizer, so false does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				_client?.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
