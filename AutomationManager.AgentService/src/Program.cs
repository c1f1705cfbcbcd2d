/*
 * Runs the agent as a Windows service. Logging is configured first, then a process-wide handler
 * for unhandled exceptions is attached, and finally one AutomationManagerAgent is handed to
 * ServiceBase.Run, which blocks while the service runs.
 */
using System;
using System.ServiceProcess;

using AutomationManager.Logging;

namespace AutomationManager.AgentService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            Log.Configure(string.Empty);

            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);

            ServiceBase[] servicesToRun;
            servicesToRun = new ServiceBase[]
            {
				new AutomationManagerAgent()
            };
            ServiceBase.Run(servicesToRun);
        }

        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // Any failure while logging the fatal error is swallowed, so the handler itself
                // never throws.
                new Log().Fatal(e.ExceptionObject);
            }
            catch (Exception) { }
        }
    }
}
