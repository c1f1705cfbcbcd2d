/*
 * Exception type derived from GenericException that adds no members, so only its type tells it
 * apart.
 */
using System;

namespace TelriLin.Common.Utility
{
    [Serializable]
    public class WMIUnreachableException : GenericException
    {
        public WMIUnreachableException()
            : base()
        { }

        public WMIUnreachableException(String message)
            : base(message)
        { }

        public WMIUnreachableException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
