/*
 * Marker type deriving from MspLogTypeBase with nothing but a constructor.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypeRpcServer : MspLogTypeBase
    {
        public MspLogTypeRpcServer() { }
    }
}
