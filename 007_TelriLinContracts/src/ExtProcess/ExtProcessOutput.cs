using System;

namespace TelriLin.Contracts.ExtProcess
{
    public class ExtProcessOutput<T>
    {
        public ExtProcessOutput()
        {
            Result = ExtProcessResult.NotStarted;
        }

        /// <summary>
        /// Casts the untyped Data to T, so a mismatched type throws InvalidCastException.
        /// </summary>
        public ExtProcessOutput(ExtProcessOutput<object> objectOutput)
        {
            Result = objectOutput.Result;
            Data = (T)objectOutput.Data;
            Exception = objectOutput.Exception;
        }

        public ExtProcessResult Result { get; set; }
        public T Data { get; set; }
        public Exception Exception { get; set; }
    }
}
