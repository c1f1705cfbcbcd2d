/*
 * Memberless marker subclass of MspLogTypeBase, adding only a constructor.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypeSendManager : MspLogTypeBase
    {
        public MspLogTypeSendManager() { }
    }
}
