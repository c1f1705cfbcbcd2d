using System;

namespace dradaria.agent.framework.exception
{
    /// <summary>
    /// The agent's errors: TelriLin.Common's GenericException under the namespace the modules use.
    /// </summary>
    [Serializable]
    public class GenericException : TelriLin.Common.Utility.GenericException
    {
        public GenericException(string message)
            : base(message)
        { }
    }

    /// <summary>
    /// A task parameter or setting that is missing or wrong.
    /// </summary>
    [Serializable]
    public class InvalidParameterException : GenericException
    {
        public InvalidParameterException(string message)
            : base(message)
        { }
    }
}
