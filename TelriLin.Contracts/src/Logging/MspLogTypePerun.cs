/*
 * Marker subclass of MspLogTypeBase that declares no members of its own.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypePerun : MspLogTypeBase
    {
        public MspLogTypePerun() { }
    }
}
