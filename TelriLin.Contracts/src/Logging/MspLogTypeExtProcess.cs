/*
 * Marker subclass of MspLogTypeBase with nothing beyond a constructor.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypeExtProcess : MspLogTypeBase
    {
        public MspLogTypeExtProcess() { }
    }
}
