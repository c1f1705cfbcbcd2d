using System;
using Newtonsoft.Json.Linq;

namespace TelriLin.Contracts.ExtProcess
{
    public class ExtProcessOutput<T>
    {
        public ExtProcessOutput()
        {
            Result = ExtProcessResult.NotStarted;
        }

        /// <summary>
        /// Casts the untyped Data to T; a value that the JSON file gave another type (a number read
        /// as Int64, an enum as its number) is converted to T.
        /// </summary>
        public ExtProcessOutput(ExtProcessOutput<object> objectOutput)
        {
            Result = objectOutput.Result;
            Data = objectOutput.Data == null || objectOutput.Data is T
                ? (T)objectOutput.Data
                : JToken.FromObject(objectOutput.Data).ToObject<T>();
            Exception = objectOutput.Exception;
        }

        public ExtProcessResult Result { get; set; }
        public T Data { get; set; }
        public Exception Exception { get; set; }
    }
}
