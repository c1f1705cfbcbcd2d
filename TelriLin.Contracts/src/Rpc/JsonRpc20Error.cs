/*
 * Error object for a JSON-RPC 2.0 response, with code and message; data arrives as a string but is
 * stored as an object.
 */
namespace TelriLin.Contracts.Rpc
{
    public class JsonRpc20Error
    {
        public JsonRpc20Error(JsonRpc20ErrorCode errorCode, string message, string data)
        {
            Code = errorCode;
            Message = message;
            Data = data;
        }

        public JsonRpc20ErrorCode Code { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }
}
