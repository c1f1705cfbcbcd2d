using System;
using System.Linq;
using Newtonsoft.Json;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Rpc;
using TelriLin.Logging;
using TelriLin.RpcLibrary;

namespace RpcCall
{
	/// <summary>
	/// Example of TelriLin.RpcLibrary: sends one JSON-RPC method with name=value parameters through
	/// RpcClient and prints the response.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			var iid = new RequestHandlerAgentConfiguration().IId;
			if (args.Length > 1 && args[0] == "-iid")
			{
				iid = new Guid(args[1]);
				args = args.Skip(2).ToArray();
			}

			if (args.Length < 4 || !Enum.TryParse(args[0], true, out RpcProtocol protocol))
			{
				Console.Error.WriteLine("Usage: RpcCall [-iid <guid>] <Ncacn_ip_tcp|Ncalrpc|Pipes> <server> <endpoint> <method> [name=value ...]");
				return 2;
			}

			using (var client = new RpcClient(new MspLogT<MspLogTypeRpcServer>(), iid, protocol, args[1], args[2]))
			{
				var response = client.Execute(new JsonRpc20Request(args[3], args.Skip(4).ToArray()));
				Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
				return response.Error == null ? 0 : 1;
			}
		}
	}
}
