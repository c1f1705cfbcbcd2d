// Stand-in for the enums and client info of TelriLin.Interop.RpcLibrary, the missing wrapper over
// Windows RPC (rpcrt4). Only the members that TelriLin.RpcLibrary uses.
namespace TelriLin.Interop.RpcLibrary
{
	/// <summary>
	/// Protocol sequence of an endpoint. ncacn_ip_tcp is TCP on 127.0.0.1 with the port as endpoint;
	/// ncalrpc (local RPC) and ncacn_np (named pipe) are named pipes on this machine.
	/// </summary>
	public enum RpcProtseq
	{
		ncacn_ip_tcp,
		ncalrpc,
		ncacn_np,
	}

	/// <summary>
	/// Authentication service. The stand-in authenticates no one: every client is accepted.
	/// </summary>
	public enum RpcAuthentication
	{
		RpcC_AuthnNone,
		RpcC_AuthnDefault,
		RpcC_AuthnNegotiate,
	}

	/// <summary>
	/// Protection level asked for by a client; accepted and not applied by the stand-in.
	/// </summary>
	public enum RpcProtectionLevel
	{
		RPC_C_PROTECT_LEVEL_DEFAULT,
		RPC_C_PROTECT_LEVEL_NONE,
		RPC_C_PROTECT_LEVEL_CONNECT,
		RPC_C_PROTECT_LEVEL_CALL,
		RPC_C_PROTECT_LEVEL_PKT,
		RPC_C_PROTECT_LEVEL_PKT_INTEGRITY,
		RPC_C_PROTECT_LEVEL_PKT_PRIVACY,
	}

	/// <summary>
	/// The caller of one request, handed to RpcServerApi.OnExecute. ToString names the protocol and
	/// the caller's address.
	/// </summary>
	public interface IRpcClientInfo
	{
	}

	public delegate byte[] RpcExecuteHandler(IRpcClientInfo client, byte[] input);
}
