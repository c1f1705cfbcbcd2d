/*
 * Memberless marker type deriving from MspLogTypeBase, only a constructor.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypeFileCacheServiceAgent : MspLogTypeBase
    {
        public MspLogTypeFileCacheServiceAgent() { }
    }
}
