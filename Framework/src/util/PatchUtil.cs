using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Common;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Windows services, through WMI's Win32_Service (State, StartMode and its methods).
    /// </summary>
    public static class ServiceUtil
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ServiceUtil)));

        private static ManagementObject Find(string serviceName)
        {
            WQLCommand command = new WQLCommand(Logger, new WMIConnection(Logger));
            using (ManagementObjectCollection services = command.ExecuteWQL("Select * from Win32_Service where Name = '" + serviceName.Replace("'", "\\'") + "'"))
            {
                return services.Cast<ManagementObject>().FirstOrDefault();
            }
        }

        private static void Invoke(ManagementObject service, string serviceName, string method, ManagementBaseObject parameters)
        {
            if (service == null)
                throw new InvalidOperationException("No service " + serviceName);
            ManagementBaseObject result = service.InvokeMethod(method, parameters, null);
            if (Convert.ToUInt32(result["ReturnValue"]) != 0)
                throw new InvalidOperationException(string.Format("{0} of service {1} failed: {2}", method, serviceName, result["ReturnValue"]));
        }

        public static bool IsRunning(string serviceName)
        {
            return IsRunning(Find(serviceName));
        }

        private static bool IsRunning(ManagementObject service)
        {
            return service != null && "Running".Equals(service["State"]);
        }

        public static bool IsDisabled(string serviceName)
        {
            ManagementObject service = Find(serviceName);
            return service != null && "Disabled".Equals(service["StartMode"]);
        }

        public static void StopService(string serviceName, bool waitForStop, TimeSpan timeout)
        {
            ManagementObject service = Find(serviceName);
            if (IsRunning(service))
                Invoke(service, serviceName, "StopService", null);
        }

        /// <summary>
        /// Starts the service, first setting its start mode to Automatic (or Manual) when it is
        /// not already.
        /// </summary>
        public static void StartServiceForceSetting(string serviceName, bool waitForStart, TimeSpan timeout, IAgentLog logger, bool automatic)
        {
            ManagementObject service = Find(serviceName);
            string mode = automatic ? "Automatic" : "Manual";
            if (service != null && !(automatic ? "Auto" : "Manual").Equals(service["StartMode"]))
            {
                ManagementBaseObject parameters = service.GetMethodParameters("ChangeStartMode");
                parameters["StartMode"] = mode;
                Invoke(service, serviceName, "ChangeStartMode", parameters);
            }
            // Changing the start mode leaves State as it was.
            if (!IsRunning(service))
                Invoke(service, serviceName, "StartService", null);
        }
    }

    /// <summary>
    /// Facts about program files.
    /// </summary>
    public class ProcessWrapper
    {
        /// <summary>
        /// The file version of a program file; null when the file is missing or has none.
        /// </summary>
        public NormalizedVersion GetFileVersion(string path)
        {
            if (!File.Exists(path))
                return null;
            string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return string.IsNullOrEmpty(version) ? null : new NormalizedVersion(version);
        }
    }

    /// <summary>
    /// The agent's registry settings.
    /// </summary>
    public static class RegistryUtil
    {
        private const string AgentKey = @"SOFTWARE\Branovik Technologies\Windows Agent";

        /// <summary>
        /// The agent's installation folder (WorkingDir under the agent's key); null when unset.
        /// </summary>
        public static string GetWorkingDir()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(AgentKey))
            {
                return key == null ? null : key.GetValue("WorkingDir") as string;
            }
        }
    }

    /// <summary>
    /// Times as the agent shows them to its server: local time, yyyy-MM-dd HH:mm:ss.
    /// </summary>
    public static class DateFormatter
    {
        public static string FormatTimeString(DateTime date)
        {
            return (date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A time as Windows Update writes it (yyyy-MM-dd HH:mm:ss, UTC); text that is not a time
        /// comes back unchanged.
        /// </summary>
        public static string FormatTimeString(string date)
        {
            DateTime parsed;
            return DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)
                ? FormatTimeString(DateTime.SpecifyKind(parsed, DateTimeKind.Utc))
                : date;
        }
    }
}
