namespace TelriLin.Contracts.Rpc
{
    /// <summary>
    /// JSON-RPC 2.0 error codes, written as numbers.
    /// </summary>
    public enum JsonRpc20ErrorCode
    {
        ParseErrorRpc = -32700,
        MethodNotFoundRpc = -32601,
        InternalErrorRpc = -32603,
        InternalErrorServer = -32000,
    }
}
