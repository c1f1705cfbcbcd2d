using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FileCacheServiceAgent
{
    /// <summary>
    /// Installs FileCacheService as the Windows service "FileCacheServiceAgent"; the "install"
    /// command (WindowsService.DoInstall in TelriLin.WindowsService) runs it through ManagedInstallerClass.InstallHelper.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.AddRange(new Installer[]
            {
                new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem },
                new ServiceInstaller
                {
                    Description = "File Cache Service Agent Windows service.",
                    DisplayName = "File Cache Service Agent",
                    ServiceName = "FileCacheServiceAgent",
                    StartType = ServiceStartMode.Automatic
                }
            });
        }
    }
}
