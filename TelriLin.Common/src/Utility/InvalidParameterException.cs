/*
 * Exception type derived from GenericException that adds no members, so only its type sets it
 * apart from its siblings.
 */
using System;

namespace TelriLin.Common.Utility
{
    [Serializable]
    public class InvalidParameterException : GenericException
    {
        public InvalidParameterException()
            : base()
        { }

        public InvalidParameterException(String message)
            : base(message)
        { }

        public InvalidParameterException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
