using System.ServiceProcess;

namespace TelriLin.Contracts.WindowsService
{
    /// <summary>
    /// Controls an installed service by name.
    /// </summary>
    public interface IServiceController
    {
        string ServiceName { get; set; }
        ServiceControllerStatus Status { get; }
        void Start();
        void Stop();
        void Refresh();
    }
}
