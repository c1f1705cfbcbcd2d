/*
 * Common base type that InvalidParameterException and both WMI exceptions derive from, so catching
 * GenericException catches all of them.
 */
using System;

namespace TelriLin.Common.Utility
{
    [Serializable]
    public class GenericException : Exception
    {
        public GenericException()
            : base()
        { }

        public GenericException(String message)
            : base(message)
        { }

        public GenericException(String message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
