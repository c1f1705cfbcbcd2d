namespace TelriLin.Contracts.Rpc
{
    /// <summary>
    /// Transport of the RPC server and client.
    /// </summary>
    public enum RpcProtocol
    {
        Pipes,
        NETTcp,
        Ncacn_ip_tcp,
        Ncalrpc,
    }
}
