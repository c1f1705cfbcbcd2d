/*
 * Hosts a threaded worker as a Windows service, and also acts as that service's command-line tool.
 * InitExternalDependencies must first set the shared static logger, helper and controller. After
 * that, Run either hands the service to the service control manager when there are no arguments,
 * or acts on the first argument: install, uninstall, start, stop, restart, or anything else for a
 * console debug run. Install registers the service, sets failure recovery and delayed auto start
 * through sc.exe and the registry, and saves proxy settings with a machine-protected password.
 * Start and stop retry the controller call, then poll until the status is reached.
 */
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.WindowsService;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}

namespace TelriLin.WindowsService
{
    /// <summary>
    /// Subclasses supply only CreateServiceThread. Everything else here (the service lifecycle,
    /// install and control commands, and console debugging) is shared. The dependencies are static,
    /// so one InitExternalDependencies call serves every instance and every static command path.
    /// </summary>
    public abstract class ServiceBaseWithThreads : ServiceBase
    {
        /// <summary>
        /// Win32 error numbers found inside a controller exception that make retrying pointless:
        /// access denied (5) and service not found (1060).
        /// </summary>
        private static readonly int Win32ErrorCode_AccessDenied = 5;
        private static readonly int Win32ErrorCode_ServiceWasNotFound = 1060;

        /// <summary>
        /// The ThreadManager for the running service. OnStart creates it, OnStop disposes it and
        /// nulls it, and Dispose handles the case where it is still set.
        /// </summary>
        private ThreadManager _service;

        private static IMspLog _logger;
        private static IWindowsServiceHelper _windowsServiceHelper;
        private static IServiceController _serviceController;

        private const string FullClassName = "TelriLin.WindowsService.ServiceBaseWithThreads";

        /// <summary>
        /// Timing used by start, stop and restart, all in milliseconds. They are internal and
        /// settable, so code in this assembly can change them before a command runs. With the
        /// defaults, a start retries about once a second for up to 150000 ms of failing calls, then
        /// polls for up to another 150000 ms.
        /// </summary>
        internal static int ServiceControllerRetryPeriod { get; set; } = 1000; //1 second
        internal static int ServiceControllerOperationTimeout { get; set; } = 150000; // Total of 2.5 minutes
        internal static int ServiceControllerStartWaitingTimeout { get; set; } = 150000; // Total of 2.5 minutes
        internal static int ServiceControllerStopWaitingTimeout { get; set; } = 80 * 1000; // Total of 1.33 minutes

        public abstract IServiceThread CreateServiceThread();


        /// <summary>
        /// Called by the service control manager. OnStart reads _logger without a null check, so
        /// InitExternalDependencies must already have run in this process.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _logger.Debug($"Enter >>> {FullClassName}.OnStart({(args == null ? string.Empty : string.Join(", ", args))})");

            _logger.Info($"Starting {ServiceName} service...");

            try
            {
                _service = new ThreadManager(_logger, ServiceName);
                _service.Start();
                // The lambda forwards the requested milliseconds to RequestAdditionalTime, so the
                // control manager extends its start wait. The lambda always returns false.
                _service.TimeRequester = milliseconds => { RequestAdditionalTime(milliseconds); return false; };

                // The subclass's worker thread is started only after the ThreadManager is running.
                // If either step throws, the catch below logs the error and fails the start.
                CreateServiceThread().Start();
            }
            catch (Exception e)
            {
                _logger.Error("OnStart got an exception when trying to start the ThreadManager", e);
                // Rethrown, so the service is reported as failed to start, not as running.
                throw;
            }

            _logger.Debug($"Exit  <<< {FullClassName}.OnStart({(args == null ? string.Empty : string.Join(", ", args))})");
        }

        /// <summary>
        /// Errors here are logged and swallowed, so the control manager still sees the stop
        /// complete. If Stop throws, the remaining steps are skipped and _service stays set for
        /// Dispose.
        /// </summary>
        protected override void OnStop()
        {
            _logger.Debug($"Enter >>> {FullClassName}.OnStop");

            _logger.Info($"Stopping {ServiceName} service...");

            try
            {
                _service.Stop();
                _service.TimeRequester = null;
                _service.Dispose();
                _service = null;
            }
            catch (Exception e)
            {
                _logger.Error("OnStop got an exception when trying to stop the ThreadManager", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.OnStop");
        }

        protected override void Dispose(bool disposing)
        {
            // Only managed disposal touches _service. After a normal OnStop the field is already
            // null, so nothing is disposed twice.
            if (disposing) _service?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Must be called before Run or OnStart. Run throws InvalidOperationException while _logger
        /// is null, and the other methods use these fields without checks.
        /// </summary>
        public static void InitExternalDependencies(IMspLog logger, IWindowsServiceHelper windowsServiceHelper, IServiceController serviceController)
        {
            _logger = logger;
            _windowsServiceHelper = windowsServiceHelper;
            _serviceController = serviceController;
        }

        /// <summary>
        /// Builds the per-service log folder under the common application data folder, creating it
        /// on first use. For a service named Svc the path ends in TelriLin\Svc\log.
        /// </summary>
        private static string GetLogPath(string serviceName)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetLogPath");
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", serviceName, "log");
            if (!Directory.Exists(logPath))
            {
                _logger.Debug("Creating folder " + logPath);
                _ = Directory.CreateDirectory(logPath);
            }
            _logger.Debug($"Exit  <<< {FullClassName}.GetLogPath, return \"{logPath}\"");
            return logPath;
        }
        public static bool ExitCleanlyFromDebugMode { get; set; }

        /// <summary>
        /// Produces the argument text for logs, hiding the install password. For "install host 8080
        /// user1 pw", which is five arguments, index 4 becomes "****". A copy is changed, so the
        /// caller's array and the value later saved stay intact. Null yields an empty string.
        /// </summary>
        private static string FormatArgsForLog(string[] args)
        {
            if (args == null)
            {
                return string.Empty;
            }
            string[] safeArgs = (string[])args.Clone();
            if (safeArgs.Length > 4 && safeArgs[0] == "install")
            {
                safeArgs[4] = "****";
            }
            return string.Join(", ", safeArgs);
        }

        /// <summary>
        /// Entry point for the executable. Exceptions from either branch are logged and not
        /// rethrown, so Run always returns normally after the null-logger check.
        /// </summary>
        public static void Run(ServiceBaseWithThreads service, string[] args)
        {
            if (_logger == null)
            {
                throw new InvalidOperationException($"The InitExternalDependencies() method must be called before first usage.");
            }
            _logger.Debug($"Enter >>> {FullClassName}.Run(\"{service.ServiceName}\", {FormatArgsForLog(args)})");

            // CodeBase is a file URI, and LocalPath turns it into an ordinary path. The current
            // directory is then set to the assembly's folder, so relative paths resolve there
            // whether the process was started by the control manager or from a console.
            var uri = new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
            var location = Path.GetDirectoryName(uri.LocalPath);
            if (location != null)
            {
                Directory.SetCurrentDirectory(location);
            }

            _logger.Info(
                $"Run {service.ServiceName}(v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}) with parameters: [" +
                $"{FormatArgsForLog(args)}]");
            try
            {
                // With no arguments the process was launched as a service. With any argument it
                // was launched as a command-line tool.
                if (args?.Length > 0)
                {
                    ProcessCommandLine(service, args);
                }
                else
                {
                    RunService(service);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error Running Service or command line agent:", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.Run(\"{service.ServiceName}\", {FormatArgsForLog(args)})");
        }

        /// <summary>
        /// The first argument selects the command, and matching is case-sensitive. Anything
        /// unrecognised, including a misspelled verb, falls through to a console debug run rather
        /// than an error.
        /// </summary>
        private static void ProcessCommandLine(ServiceBaseWithThreads service, string[] args)
        {
            _logger.Debug($"Enter >>> {FullClassName}.ProcessCommandLine(\"{service.ServiceName}\", {FormatArgsForLog(args)})");

            string commandLineOption = "";
            if (args?.Length > 0)
            {
                commandLineOption = args[0];
            }

            switch (commandLineOption)
            {
                case "install":
                    DoInstall(service, args);
                    break;
                case "uninstall":
                    DoUninstall(service);
                    break;
                case "start":
                    StartService(service);
                    break;
                case "stop":
                    StopService(service);
                    break;
                case "restart":
                    // Restart is a stop, then a one-second pause, then a start, each with its own
                    // retries and timeouts. Failures in the stop are logged inside
                    // ChangeServiceStatus, so the start is still attempted.
                    StopService(service);
                    Thread.Sleep(1000);
                    StartService(service);
                    break;
                default:
                    RunServiceInDebug(service, args);
                    break;
            }

            _logger.Debug($"Exit  <<< {FullClassName}.ProcessCommandLine(\"{service.ServiceName}\", {FormatArgsForLog(args)})");
        }

        /// <summary>
        /// The steps run in order inside one try. If registration throws, recovery options and
        /// proxy settings are skipped. The two later steps catch their own errors, so one failing
        /// does not stop the other.
        /// </summary>
        private static void DoInstall(ServiceBaseWithThreads service, string[] args)
        {
            _logger.Debug($"Enter >>> {FullClassName}.DoInstall(\"{service.ServiceName}\", {FormatArgsForLog(args)})");

            try
            {
                string logPath = Path.Combine(GetLogPath(service.ServiceName), service.ServiceName + "_install.log");
                // The helper gets an installer-style argument list: a log file option followed by
                // the assembly that holds the service.
                _windowsServiceHelper.Install(new string[] { "/logfile=" + logPath, service.GetType().Assembly.Location });
                SetServiceRecoveryOptions(service.ServiceName);
                SaveProxySettings(service, args);
            }
            catch (Exception e)
            {
                _logger.Error($"Install of service {service.ServiceName} got an error", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.DoInstall(\"{service.ServiceName}\", {FormatArgsForLog(args)})");
        }

        /// <summary>
        /// Writes a small XML file only when at least a proxy URL follows "install". Missing
        /// trailing values are written as empty elements, in the order url, port, user, password,
        /// additionalInfo. File.CreateText replaces any existing file. For "install host 8080",
        /// user and password come out empty, and the password element holds the protected form of
        /// an empty string.
        /// </summary>
        private static void SaveProxySettings(ServiceBaseWithThreads service, string[] args)
        {
            _logger.Debug($"Enter >>> {FullClassName}.SaveProxySettings(\"{service.ServiceName}\", {FormatArgsForLog(args)})");

            if (args?.Length > 1)
            {
                try
                {
                    string configFileName = GetApplicationConfigFileName(service);
                    _logger.Debug("Writing proxy configuration into file " + configFileName);
                    using (StreamWriter outfile = File.CreateText(configFileName))
                    {
                        outfile.WriteLine("<configuration>");
                        outfile.WriteLine("  <proxy>");
                        // Values are inserted into the XML as given, with no escaping applied.
                        outfile.WriteLine("    <url>{0}</url>", args.Length > 1 ? args[1] : string.Empty);
                        outfile.WriteLine("    <port>{0}</port>", args.Length > 2 ? args[2] : string.Empty);
                        outfile.WriteLine("    <user>{0}</user>", args.Length > 3 ? args[3] : string.Empty);
                        outfile.WriteLine("    <password>{0}</password>", EncryptConfigValue(args.Length > 4 ? args[4] : string.Empty));
                        outfile.WriteLine("  </proxy>");
                        outfile.WriteLine("  <additionalInfo>{0}</additionalInfo>", args.Length > 5 ? args[5] : string.Empty);
                        outfile.WriteLine("</configuration>");
                    }
                }
                catch (Exception e)
                {
                    _logger.Error("Error when saving proxy configuration into config file", e);
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.SaveProxySettings(\"{service.ServiceName}\", {FormatArgsForLog(args)})");
        }

        /// <summary>
        /// Returns TelriLin\&lt;service&gt;\config\&lt;service&gt;.config under common application
        /// data, creating the folder if needed. Only the path is produced here; the file is written
        /// by the caller.
        /// </summary>
        private static string GetApplicationConfigFileName(ServiceBaseWithThreads service)
        {
            _logger.Debug($"Enter >>> {FullClassName}.GetApplicationConfigFileName(\"{service.ServiceName}\")");

            string configFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", service.ServiceName, "config");
            if (!Directory.Exists(configFilePath))
            {
                _logger.Debug("Creating folder " + configFilePath);
                _ = Directory.CreateDirectory(configFilePath);
            }
            string configFileName = Path.Combine(configFilePath, service.ServiceName + ".config");

            _logger.Debug($"Exit  <<< {FullClassName}.GetApplicationConfigFileName(\"{service.ServiceName}\"), return {configFileName}");

            return configFileName;
        }

        private static string EncryptConfigValue(string password)
        {
            byte[] passwordDecrypted = Encoding.UTF8.GetBytes(password);
            // DPAPI with the machine key, so the service's account can decrypt what the installing
            // user wrote, and the value is of no use off this machine.
            string passwordEncrypted = Convert.ToBase64String(ProtectedData.Protect(passwordDecrypted, null, DataProtectionScope.LocalMachine));

            return passwordEncrypted;
        }

        // Delayed auto start and restart settings
        private static void SetServiceRecoveryOptions(string serviceName, bool delayedStart = true)
        {
            // Recovery failures, including a non-zero sc.exe exit code, are logged and not
            // rethrown, so an install still counts as done.
            _logger.Debug($"Enter >>> {FullClassName}.SetServiceRecoveryOptions(\"{serviceName}\", {delayedStart})");

            try
            {
                int exitCode;
                using (var process = new Process())
                {
                    _logger.Debug($"Setting service recovery options...");
                    process.StartInfo.FileName = @"sc.exe";
                    process.StartInfo.Verb = "runas";
                    // sc failure actions: restart 20000 ms after the first failure and 60000 ms
                    // after the second, with the failure count reset after 240 seconds without
                    // failures.
                    process.StartInfo.Arguments = $"failure \"{serviceName}\" actions= restart/20000/restart/60000// reset= 240";
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _logger.Debug($"sc.exe {process.StartInfo.Arguments}");
                    // The helper runs the process and returns its exit code. Zero means sc
                    // accepted the settings.
                    exitCode = _windowsServiceHelper.StartProcess(process);
                }

                if (exitCode != 0)
                {
                    throw new InvalidOperationException("SC Process returned Exit code: " + exitCode);
                }

                // Delayed auto start is applied only after sc succeeded, because a failed sc
                // throws above and skips this step.
                if (delayedStart)
                {
                    EnsureDelayedAutoStartSettings(serviceName);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error attempting to set service restart options for {serviceName}", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.SetServiceRecoveryOptions(\"{serviceName}\", {delayedStart})");
        }

        /// <summary>
        /// Sets two registry values, each in its own try so a failure in one does not skip the
        /// other. Problems are logged as warnings, not errors.
        /// </summary>
        private static void EnsureDelayedAutoStartSettings(string serviceName)
        {
            _logger.Debug($"Enter >>> {FullClassName}.EnsureDelayedAutoStartSettings(\"{serviceName}\")");

            string keyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\" + serviceName;
            string valueName = "DelayedAutostart"; // 0 = off, 1 = on
            try
            {
                // GetValue returns the default 0 when the value is absent, so a missing value gets
                // written. If the key itself is missing it returns null, the cast throws, and the
                // catch logs it. The value is written only when it is not already 1.
                if ((int)Microsoft.Win32.Registry.GetValue(keyPath, valueName, 0) != 1)
                {
                    Microsoft.Win32.Registry.SetValue(keyPath, valueName, 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Problems setting DelayedAutostart", e);
            }

            // ServicesPipeTimeout applies machine-wide, not per service. It sets how long the
            // control manager waits on services, here 120000 ms.
            keyPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control";
            valueName = "ServicesPipeTimeout";
            try
            {
                if ((int)Microsoft.Win32.Registry.GetValue(keyPath, valueName, 0) != 120000) // 120 seconds
                {
                    Microsoft.Win32.Registry.SetValue(keyPath, valueName, 120000, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Problems setting ServicesPipeTimeout", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.EnsureDelayedAutoStartSettings(\"{serviceName}\")");
        }

        /// <summary>
        /// Uses the same installer helper as install, with "/u" added to reverse the registration,
        /// and a separate uninstall log file.
        /// </summary>
        private static void DoUninstall(ServiceBaseWithThreads service)
        {
            _logger.Debug($"Enter >>> {FullClassName}.DoUninstall(\"{service.ServiceName}\")");

            try
            {
                string logPath = Path.Combine(GetLogPath(service.ServiceName), service.ServiceName + "_uninstall.log");
                _windowsServiceHelper.Install(new string[] { "/u", "/logfile=" + logPath, service.GetType().Assembly.Location });
            }
            catch (Exception e)
            {
                _logger.Error($"Uninstall of service {service.ServiceName} got an error", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.DoUninstall(\"{service.ServiceName}\")");
        }

        private static void StartService(ServiceBaseWithThreads service)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StartService(\"{service.ServiceName}\")");

            ChangeServiceStatus(service.ServiceName, ServiceControllerStatus.Running, ServiceControllerRetryPeriod, ServiceControllerOperationTimeout, ServiceControllerStartWaitingTimeout);

            _logger.Debug($"Exit  <<< {FullClassName}.StartService(\"{service.ServiceName}\")");
        }

        private static void StopService(ServiceBaseWithThreads service)
        {
            _logger.Debug($"Enter >>> {FullClassName}.StopService(\"{service.ServiceName}\")");

            ChangeServiceStatus(service.ServiceName, ServiceControllerStatus.Stopped, ServiceControllerRetryPeriod, ServiceControllerOperationTimeout, ServiceControllerStopWaitingTimeout);

            _logger.Debug($"Exit  <<< {FullClassName}.StopService(\"{service.ServiceName}\")");
        }

        /// <summary>
        /// Does nothing when the service already has the target status. Otherwise it repeats the
        /// controller call until one attempt succeeds, an unrecoverable error occurs, or
        /// operationTimeout passes, and only then waits for the status. Every exception is logged
        /// here, so callers never see one.
        /// </summary>
        private static void ChangeServiceStatus(string serviceName, ServiceControllerStatus newStatus, int retryPeriod, int operationTimeout, int waitingTimeout)
        {
            _logger.Debug($"Enter >>> {FullClassName}.ChangeServiceStatus(\"{serviceName}\", {newStatus}, {retryPeriod}, {operationTimeout}, {waitingTimeout})");

            try
            {
                // The single shared controller is pointed at this service before each command.
                // Concurrent commands on different services would therefore interfere with each
                // other.
                _serviceController.ServiceName = serviceName;
                if (_serviceController.Status != newStatus)
                {
                    bool unrecoverableExceptionThrown = false;
                    bool operationSuccessful = false;
                    DateTime initialTime = DateTime.Now;
                    // Each failed attempt sleeps retryPeriod inside
                    // ExecuteServiceControllerOperation. With 1000 ms and 150000 ms that allows
                    // about 150 attempts before giving up.
                    while (!operationSuccessful && !unrecoverableExceptionThrown &&
                        DateTime.Now.Subtract(initialTime).TotalMilliseconds < operationTimeout)
                    {
                        ExecuteServiceControllerOperation(_serviceController, newStatus, retryPeriod, ref operationSuccessful, ref unrecoverableExceptionThrown);
                    }
                    if (operationSuccessful)
                    {
                        WaitForServiceStatus(_serviceController, newStatus, retryPeriod, waitingTimeout);
                    }
                    else if (DateTime.Now.Subtract(initialTime).TotalMilliseconds >= operationTimeout)
                    {
                        _logger.Error($"Waited over {operationTimeout / 1000 / 60} minutes for changing {serviceName} service status to {newStatus}. Giving up.");
                    }
                }
                if (_serviceController.Status == newStatus)
                {
                    _logger.Debug($"Status of {serviceName} was changed to {newStatus}");
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error when changing status of {serviceName} service to {newStatus}", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.ChangeServiceStatus(\"{serviceName}\", {newStatus}, {retryPeriod}, {operationTimeout}, {waitingTimeout})");
        }

        /// <summary>
        /// Reports its outcome through the two ref flags, which drive the loop in
        /// ChangeServiceStatus. A target other than Stopped or Running issues no call and still
        /// counts as success.
        /// </summary>
        private static void ExecuteServiceControllerOperation(IServiceController serviceController, ServiceControllerStatus newStatus, int retryPeriod, ref bool operationSuccessful, ref bool unrecoverableExceptionThrown)
        {
            _logger.Debug($"Enter >>> {FullClassName}.ExecuteServiceControllerOperation(\"{serviceController.ServiceName}\", {newStatus}, {retryPeriod}, {operationSuccessful}, {unrecoverableExceptionThrown})");

            try
            {
                if (newStatus == ServiceControllerStatus.Stopped)
                {
                    _logger.Debug($"Stopping {serviceController.ServiceName} service...");
                    serviceController.Stop();
                }
                else if (newStatus == ServiceControllerStatus.Running)
                {
                    _logger.Debug($"Starting {serviceController.ServiceName} service...");
                    serviceController.Start();
                }
                operationSuccessful = true;
            }
            catch (Exception e)
            {
                _logger.Error("ServiceController operation threw an exception", e);
                // The service controller reports Win32 failures as an InvalidOperationException
                // wrapping a Win32Exception. The native code inside decides whether a retry can
                // help.
                var win32Exception = e.InnerException as Win32Exception;

                if (e is InvalidOperationException &&
                    win32Exception != null
                    && (win32Exception.NativeErrorCode == Win32ErrorCode_AccessDenied ||
                        win32Exception.NativeErrorCode == Win32ErrorCode_ServiceWasNotFound))
                {
                    unrecoverableExceptionThrown = true;
                }

                // Recoverable errors sleep here, so the caller's loop paces its retries without a
                // sleep of its own.
                if (!unrecoverableExceptionThrown)
                {
                    _logger.Info($"Retrying in {retryPeriod / 1000} second...");
                    Thread.Sleep(retryPeriod);
                }
            }

            _logger.Debug($"Exit  <<< {FullClassName}.ExecuteServiceControllerOperation(\"{serviceController.ServiceName}\", {newStatus}, {retryPeriod}, {operationSuccessful}, {unrecoverableExceptionThrown})");
        }

        /// <summary>
        /// Polls every retryPeriod, calling Refresh each time, since the cached Status changes only
        /// on Refresh. The loop ends once the status matches or waitingTimeout passes.
        /// </summary>
        private static void WaitForServiceStatus(IServiceController serviceController, ServiceControllerStatus status, int retryPeriod, int waitingTimeout)
        {
            _logger.Debug($"Enter >>> {FullClassName}.WaitForServiceStatus(\"{serviceController.ServiceName}\", {status}, {retryPeriod}, {waitingTimeout})");

            _logger.Debug($"Waiting until {serviceController.ServiceName} service has status {status}...");
            var startTime = DateTime.Now;
            while (serviceController.Status != status &&
                   DateTime.Now.Subtract(startTime).TotalMilliseconds < waitingTimeout)
            {
                _logger.Debug($"Current {serviceController.ServiceName} service status is {serviceController.Status}");
                _logger.Debug($"Retrying in {retryPeriod / 1000} second...");
                Thread.Sleep(retryPeriod);
                serviceController.Refresh();
            }

            if (serviceController.Status == ServiceControllerStatus.Stopped &&
                status == ServiceControllerStatus.Stopped)
            {
                // A stop also waits for processes to exit, using only the time left. For example,
                // if the stop took 30000 of 80000 ms, 50000 ms remain. A zero or negative
                // remainder makes WaitForProcessEnd return immediately.
                WaitForProcessEnd(retryPeriod, waitingTimeout - (int)DateTime.Now.Subtract(startTime).TotalMilliseconds);
            }

            if (DateTime.Now.Subtract(startTime).TotalMilliseconds >= waitingTimeout)
            {
                _logger.Error($"Waited over {waitingTimeout / 1000 / 60} minutes for changing {serviceController.ServiceName} service status. Giving up.");
            }

            _logger.Debug($"Exit  <<< {FullClassName}.WaitForServiceStatus(\"{serviceController.ServiceName}\", {status})");
        }

        private static void WaitForProcessEnd(int retryPeriod, int waitingTimeout)
        {
            _logger.Debug($"Enter >>> {FullClassName}.WaitForProcessEnd({retryPeriod}, {waitingTimeout})");

            _logger.Debug("Waiting until current process ends...");
            var startTime = DateTime.Now;
            // Keeps waiting while the helper's running count is above one, re-checking every
            // retryPeriod until the count drops or waitingTimeout passes.
            while (_windowsServiceHelper.CurrentProcessRunningCount() > 1 &&
                   DateTime.Now.Subtract(startTime).TotalMilliseconds < waitingTimeout)
            {
                _logger.Debug("Current process is still alive");
                _logger.Debug($"Retrying in {retryPeriod / 1000} second...");
                Thread.Sleep(retryPeriod);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.WaitForProcessEnd({retryPeriod}, {waitingTimeout})");
        }

        /// <summary>
        /// Runs the worker in the console without the control manager. It uses its own
        /// ThreadManager, which has no time requester, and blocks in WaitForConsole until the
        /// helper returns. The finally block stops and disposes the manager even when an exception
        /// occurred.
        /// </summary>
        protected static void RunServiceInDebug(ServiceBaseWithThreads service, string[] args)
        {
            _logger.Debug($"Enter >>> {FullClassName}.RunServiceInDebug(\"{service.ServiceName}\", {(args == null ? string.Empty : string.Join(", ", args))})");

            ThreadManager debugService = null;
            try
            {
                debugService = new ThreadManager(_logger, @"DebuggingThread");
                debugService.Start();

                var thread = service.CreateServiceThread();
                thread.Start();
                _windowsServiceHelper.WaitForConsole(thread);

                debugService.Stop();
            }
            catch (Exception e)
            {
                _logger.Error("Run of service " + service.ServiceName + " in debug got an error", e);
            }
            finally
            {
                debugService?.Stop();
                debugService?.Dispose();
            }

            _logger.Debug($"Exit  <<< {FullClassName}.RunServiceInDebug(\"{service.ServiceName}\", {(args == null ? string.Empty : string.Join(", ", args))})");
        }

        protected static void RunService(ServiceBaseWithThreads service)
        {
            _logger.Debug($"Enter >>> {FullClassName}.RunService(\"{service.ServiceName}\")");

            try
            {
                // The service is wrapped in an array because the run call takes a list of
                // services. The call blocks for as long as the service is hosted.
                _windowsServiceHelper.Run(new ServiceBase[] { service });
            }
            catch (Exception e)
            {
                _logger.Error("Run of service " + service.ServiceName + " got an error", e);
            }

            _logger.Debug($"Exit  <<< {FullClassName}.RunService(\"{service.ServiceName}\")");
        }
    }

    /// <summary>
    /// Adapts the framework ServiceController to IServiceController, so the static control code can
    /// work with the interface.
    /// </summary>
    public class ServiceControllerWrapper : ServiceController, IServiceController
    {
        /// <summary>
        /// Hides the base property with a public read-write one that forwards to it, so the
        /// interface's ServiceName is satisfied.
        /// </summary>
        public new string ServiceName
        {
            get => base.ServiceName;
            set => base.ServiceName = value;
        }

        /// <summary>
        /// Explicit interface members forward to the base class, so these calls are visible only
        /// through IServiceController.
        /// </summary>
        ServiceControllerStatus IServiceController.Status => Status;

        void IServiceController.Start() => Start();

        void IServiceController.Refresh() => Refresh();

        void IServiceController.Stop() => Stop();
    }
}
