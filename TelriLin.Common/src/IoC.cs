/*
 * Holds one Castle Windsor container for the process, built on first use of IoC from installers
 * listed in the application configuration; calling Initialize again replaces it with a new
 * container.
 */
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace TelriLin.Common
{
    internal static class IoC
    {
        public static IWindsorContainer Container { get; private set; }

        static IoC()
        {
            Initialize();
        }

        public static void Initialize()
        {
            Container = new WindsorContainer();
            Container.Install(Configuration.FromAppConfig());
        }
    }
}
