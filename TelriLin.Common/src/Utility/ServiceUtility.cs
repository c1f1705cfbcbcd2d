using System;
using System.ServiceProcess;
using System.Management;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.Common.Utility;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// Utility class to stop and start Windows services.
    /// </summary>
    public class ServiceUtility : IServiceUtility
    {
        #region Service Types Constants

        /// <summary>
        /// Service Start type - Boot.
        /// </summary>
        private const int SERVICE_START_BOOT = 0;

        /// <summary>
        /// Service Start type - System.
        /// </summary>
        private const int SERVICE_START_SYSTEM = 1;

        /// <summary>
        /// Service Start type - Automatic.
        /// </summary>
        private const int SERVICE_START_AUTOMATIC = 2;

        /// <summary>
        /// Service Start type - Manual.
        /// </summary>
        private const int SERVICE_START_MANUAL = 3;

        /// <summary>
        /// Service Start type - Disabled.
        /// </summary>
        private const int SERVICE_START_DISABLED = 4;

        #endregion

        #region Service String Constants

        /// <summary>
        /// Service Start type - Manaul
        /// </summary>
        private const string SERVICE_START_MANUAL_STR = "Manual";

        /// <summary>
        /// Service Start type - Automatic
        /// </summary>
        private const string SERVICE_START_AUTOMATIC_STR = "Automatic";

        /// <summary>
        /// Service Start type - Disabled
        /// </summary>
        private const string SERVICE_START_DISABLED_STR = "Disabled";

        #endregion

        #region Member Variables

        /// <summary>
        /// Logs messages to the local common mass logs.
        /// </summary>
        private readonly IMspLog _logger;

        /// <summary>
        /// Used only to read the Start value under the Services key when deciding the current start
        /// type.
        /// </summary>
        private IRegistryUtility _registryUtility;

        #endregion

        #region constructor

        public ServiceUtility(IMspLog logger, IRegistryUtility registryUtility)
        {
            _logger = logger;
            _registryUtility = registryUtility;
        }
        #endregion

        #region public methods

        #region StopService methods
        /// <summary>
        /// Stop the specified service.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="waitForStop">true to wait for service to stop before returning, false to return immediately.</param>
        /// <param name="timeout"></param>
        public void StopService(string serviceName, bool waitForStop, TimeSpan timeout)
        {
            //safe guard
            if (!ServiceExists(serviceName))
            {
                // A missing service is a silent no-op rather than an error.
                return;
            }

            ServiceController controller = new ServiceController();
            controller.ServiceName = serviceName;

            // Stop is only issued from Running or Paused. Pending states fall through to the wait,
            // which still applies the timeout.
            if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.Paused)
            {
                controller.Stop();
            }

            if (waitForStop)
            {
                //Let it wait based upon the timeout passed in.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        /// <summary>
        /// Stop the specified service.
        /// NOTE: this will stop dependent services if the param "stopDependantServices" is set to true.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="waitForStop">true to wait for service to stop before returning, false to return immediately.</param>
        /// <param name="timeout"></param>
        /// <param name="stopDependantServices">Stop dependant services if set to true.</param>
        public void StopService(string serviceName, bool waitForStop, TimeSpan timeout, bool stopDependantServices)
        {
            // When dependants are not stopped, Stop can still fail if running services depend on
            // this one.
            if (!stopDependantServices)
            {
                StopService(serviceName, waitForStop, timeout);
                return;
            }
            // DependentServices throws for a missing service because this path skips the
            // ServiceExists guard.
            var serviceController = new ServiceController();
            serviceController.ServiceName = serviceName;
            // call our self recursively to stop all dependant services.
            foreach (ServiceController depService in serviceController.DependentServices)
            {
                // Dependants are stopped depth-first before their parent, so each service is
                // stopped only after everything that depends on it.
                StopService(depService.ServiceName, waitForStop, timeout, true);
            }
            // stop our service.
            StopService(serviceName, waitForStop, timeout);
        }
        #endregion

        #region StartService methods
        /// <summary>
        /// Starts the given service
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="waitForStart">true to wait for service to start before returning.</param>
        /// <param name="timeout">Service start wait time out value.</param>
        public void StartService(string serviceName, bool waitForStart, TimeSpan timeout)
        {
            // There is no existence check, so Status throws InvalidOperationException for an
            // unknown service.
            ServiceController controller = new ServiceController();
            controller.ServiceName = serviceName;

            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                // Start is only issued from Stopped and Continue from Paused; StartPending goes
                // straight to the wait.
                controller.Start();
            }
            else if (controller.Status == ServiceControllerStatus.Paused)
            {
                controller.Continue();
            }

            if (waitForStart)
            {
                //Let it wait based upon the timeout passed in.
                controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
        #endregion

        public bool ServiceExists(string serviceName)
        {
            bool exists = false;
            try
            {
                var service = new ServiceController();
                service.ServiceName = serviceName;
                // Reading Status is what makes the lookup happen. It throws for an unknown name,
                // and that exception is the test.
                var status = service.Status;
                exists = true;
            }
            catch (Exception)
            {
                //re-throw not our responsibility if the service doesn't exist
            }
            return exists;
        }

        public bool IsRunning(string serviceName)
        {
            ServiceController service = new ServiceController();
            service.ServiceName = serviceName;

            return service.Status == ServiceControllerStatus.Running;
        }

        public ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            ServiceController service = new ServiceController();
            service.ServiceName = serviceName;

            return service.Status;
        }

        /// <summary>
        /// Returns true if the Service is set to Disabled startup, false if Automatic or Manual.
        /// </summary>
        /// <remarks>
        /// The windows Service Control Manager is nice enough to have a built in way to read the StartType from the .NET Framework.
        /// However, it doesn't have an out of the box way to use the Framework to set StartType programmatically.
        /// This is why we went with the WMI approach.
        /// </remarks>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public Boolean IsDisabled(string serviceName)
        {
            string serviceKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", serviceName);
            // Start values are 0 to 4, so the cast from long is lossless. A missing key reads as 0
            // (Boot), which is none of the three checks.
            int startValue = (int)_registryUtility.ReadRegKey64Long(RegistryHiveId.LocalMachine, serviceKeyPath, "Start");

            if (startValue == SERVICE_START_DISABLED)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Returns true if the Service is set to automatic startup, false if Manual or Disabled.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public Boolean IsAutomatic(string serviceName)
        {
            string serviceKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", serviceName);
            int startValue = (int)_registryUtility.ReadRegKey64Long(RegistryHiveId.LocalMachine, serviceKeyPath, "Start");

            if (startValue == SERVICE_START_AUTOMATIC)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Returns true if the Service is set to manual startup, false if Automatic or Disabled.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public Boolean IsManual(string serviceName)
        {
            string serviceKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Services\{0}", serviceName);
            int startValue = (int)_registryUtility.ReadRegKey64Long(RegistryHiveId.LocalMachine, serviceKeyPath, "Start");

            if (startValue == SERVICE_START_MANUAL)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Sets the Service Start Type to Automatic.
        /// </summary>
        /// <param name="serviceName"></param>
        public void SetAutoStart(String serviceName)
        {
            SetStartupType(serviceName, ServiceUtility.SERVICE_START_AUTOMATIC_STR);
        }

        /// <summary>
        /// Sets the Service Start Type to Manual.
        /// </summary>
        /// <param name="serviceName"></param>
        public void SetManualStart(String serviceName)
        {
            SetStartupType(serviceName, ServiceUtility.SERVICE_START_MANUAL_STR);
        }


        /// <summary>
        /// Sets the Service Start Type to Disabled.
        /// </summary>
        /// <param name="serviceName"></param>
        public void SetDisabledStart(String serviceName)
        {
            SetStartupType(serviceName, ServiceUtility.SERVICE_START_DISABLED_STR);
        }

        /// <summary>
        /// Starts the given service and forces its startup type to automatic if true is passed in for the bool param "automatic",
        /// otherwise its startup type is set to manual.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="waitForStart">true to wait for service to start before returning.</param>
        /// <param name="timeout">Service start wait time out value.</param>
        /// <param name="automatic"></param>
        public void StartServiceForceSetting(string serviceName, bool waitForStart, TimeSpan timeout, bool automatic)
        {
            //safe guard
            if (!ServiceExists(serviceName))
            {
                return;
            }

            // The start type is changed before starting, so a Disabled service can actually be
            // started.
            SetServiceStartupType(serviceName, automatic);

            StartService(serviceName, waitForStart, timeout);
        }

        /// <summary>
        /// Sets the startup type for the specified service name.
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="automatic">true for automatic, false for manual.</param>
        public void SetServiceStartupType(string serviceName, bool automatic)
        {
            //safe guard
            if (!ServiceExists(serviceName))
            {
                return;
            }

            if (automatic)
            {
                // The registry Start value is checked first so that WMI is only called when a
                // change is needed.
                if (!IsAutomatic(serviceName))
                {
                    SetAutoStart(serviceName);
                }
            }
            else //manual?
            {
                if (!IsManual(serviceName))
                {
                    SetManualStart(serviceName);
                }
            }
        }

        #endregion


        #region Helper methods

        /// <summary>
        /// Sets the property "StartMode" for the given WMI service name
        /// </summary>
        /// <param name="serviceName"></param>
        /// <param name="startupType"></param>
        private void SetStartupType(string serviceName, string startupType)
        {
            WMIConnection wmiConn = new WMIConnection(_logger);
            wmiConn.Connect();

            WQLCommand wqlCommand = new WQLCommand(_logger, wmiConn);

            // Backslashes and single quotes are escaped so the name stays inside the WQL string
            // literal. For example, a'b becomes a\'b.
            string escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

            using (ManagementObjectCollection colOfServices = wqlCommand.ExecuteWQL("Select * from Win32_service where Name = '" + escapedServiceName + @"'"))
            {
                // An unmatched name is a silent no-op, which mirrors the ServiceExists guards.
                if (colOfServices == null || colOfServices.Count <= 0)
                {
                    return;
                }

                foreach (ManagementObject mObject in colOfServices)
                {
                    using (var methodArgs = mObject.GetMethodParameters("ChangeStartMode"))
                    {
                        // Win32_Service.ChangeStartMode takes the mode as a string such as
                        // "Automatic", "Manual" or "Disabled", not the numeric Start value.
                        methodArgs["startmode"] = startupType;

                        // A nonzero ReturnValue means the start mode was not changed.
                        using (ManagementBaseObject outParams = mObject.InvokeMethod("ChangeStartMode", methodArgs, null))
                        {
                            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
                            if (returnValue != 0)
                            {
                                throw new GenericException($"ChangeStartMode of service [{serviceName}] to [{startupType}] returned {returnValue}");
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
