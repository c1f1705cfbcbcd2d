using System.Diagnostics;
using System.ServiceProcess;

namespace TelriLin.Contracts.WindowsService
{
    /// <summary>
    /// Installs, runs and debugs a service process.
    /// </summary>
    public interface IWindowsServiceHelper
    {
        void Install(string[] args);
        int StartProcess(Process process);
        void Run(ServiceBase[] services);
        void WaitForConsole(IServiceThread serviceThread);
        int CurrentProcessRunningCount();
    }
}
