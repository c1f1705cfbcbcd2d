using System.Collections.Generic;

namespace TelriLin.Contracts.ExtProcess
{
    /// <summary>
    /// Code that ExtProcess.exe creates and runs in the child process.
    /// </summary>
    public interface IExtProcessRunner
    {
        object RunFromExtProcess(Dictionary<string, object> inputParams);
    }
}
