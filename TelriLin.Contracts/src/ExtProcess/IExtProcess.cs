using System;
using System.Collections.Generic;
using System.Threading;

namespace TelriLin.Contracts.ExtProcess
{
    /// <summary>
    /// Runs an IExtProcessRunner type in a separate process.
    /// </summary>
    public interface IExtProcess
    {
        ExtProcessOutput<T> RunExtProc<T>(Type runnerType, Dictionary<string, object> inputParams, ExtProcessContext context);
    }
}
