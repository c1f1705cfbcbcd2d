using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace FileCacheServiceAgent.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// The "install" command installs the public RunInstaller(true) installers of the service's assembly.
        /// </summary>
        [Fact]
        public void ServiceAssembly_HoldsTheInstallerOfTheService()
        {
            var installerType = Assert.Single(typeof(FileCacheService).Assembly.GetExportedTypes(), type =>
                typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract
                && type.GetCustomAttributes(typeof(RunInstallerAttribute), false).Contains(RunInstallerAttribute.Yes));

            var installer = (Installer)Activator.CreateInstance(installerType);

            Assert.Single(installer.Installers.OfType<ServiceProcessInstaller>());
            Assert.Equal(new FileCacheService().ServiceName, Assert.Single(installer.Installers.OfType<ServiceInstaller>()).ServiceName);
        }
    }
}
