/*
 * Builds a JSON-RPC 2.0 response and fills Error, CachedResult or Result according to the result's
 * runtime type.
 */
namespace TelriLin.Contracts.Rpc
{
    public class JsonRpc20Response
    {
        public JsonRpc20Response(string id, object result)
        {
            Id = id;
            // The switch compares the type's short name. A null result reaches the default branch
            // and leaves all three properties null.
            switch (result?.GetType().Name)
            {
                case nameof(JsonRpc20Error):
                    Error = result as JsonRpc20Error;
                    return;
                case nameof(JsonRpc20CachedResult):
                    CachedResult = result as JsonRpc20CachedResult;
                    return;
                default:
                    Result = result;
                    return;
            }
        }

        public JsonRpc20Error Error { get; set; }
        public object Result { get; set; }
        public JsonRpc20CachedResult CachedResult { get; set; }

        public string Jsonrpc => "2.0";

        public string Id { get; set; }
    }
}
