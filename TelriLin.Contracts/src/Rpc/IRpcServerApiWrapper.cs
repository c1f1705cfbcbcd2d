namespace TelriLin.Contracts.Rpc
{
    /// <summary>
    /// A route module of the RPC server, created in the route's own AppDomain.
    /// </summary>
    public interface IRpcServerApiWrapper
    {
        /// <summary>
        /// Runs one JSON-RPC request and returns the JSON response.
        /// </summary>
        string Execute(string requestJson);

        void Stop();
    }
}
