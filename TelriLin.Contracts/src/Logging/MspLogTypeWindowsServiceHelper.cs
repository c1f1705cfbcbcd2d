/*
 * Marker type deriving from MspLogTypeBase; it declares only a constructor.
 */
namespace TelriLin.Contracts.Logging
{
    public class MspLogTypeWindowsServiceHelper : MspLogTypeBase
    {
        public MspLogTypeWindowsServiceHelper() { }
    }
}
