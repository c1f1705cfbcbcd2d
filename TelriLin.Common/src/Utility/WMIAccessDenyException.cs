/*
 * Exception type derived from GenericException that adds no members, so only its type tells it
 * apart.
 */
using System;

namespace TelriLin.Common.Utility
{
    [Serializable]
    public class WMIAccessDenyException : GenericException
    {
        public WMIAccessDenyException()
            : base()
        { }

        public WMIAccessDenyException(String message)
            : base(message)
        { }

        public WMIAccessDenyException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
