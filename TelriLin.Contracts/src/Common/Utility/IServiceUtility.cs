using System;
using System.ServiceProcess;

namespace TelriLin.Contracts.Common.Utility
{
    /// <summary>
    /// Control and startup-type settings for Windows services by name.
    /// </summary>
    public interface IServiceUtility
    {
        /// <summary>
        ///  Stop service
        /// </summary>
        void StopService(string serviceName, bool waitForStop, TimeSpan timeout);

        /// <summary>
        ///  Stop service
        /// </summary>
        void StopService(string serviceName, bool waitForStop, TimeSpan timeout, bool stopDependantServices);

        /// <summary>
        ///  Start service
        /// </summary>
        void StartService(string serviceName, bool waitForStart, TimeSpan timeout);

        /// <summary>
        ///   Does the service exist?
        /// </summary>
        bool ServiceExists(string serviceName);

        /// <summary>
        /// Is the service running?
        /// </summary>
        bool IsRunning(string serviceName);

        /// <summary>
        /// What is the current service status
        /// </summary>
        ServiceControllerStatus GetServiceStatus(string serviceName);

        /// <summary>
        /// Check whether service is disabled.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <returns>True or false.</returns>
        bool IsDisabled(string serviceName);

        /// <summary>
        /// Check whether service has automatic startup type.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <returns>True or false.</returns>
        bool IsAutomatic(string serviceName);

        /// <summary>
        /// Check whether service has manual startup type.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <returns>True or false.</returns>
        bool IsManual(string serviceName);

        /// <summary>
        /// Set autostart for service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        void SetAutoStart(string serviceName);

        /// <summary>
        /// Set manual start for service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        void SetManualStart(string serviceName);

        /// <summary>
        /// Disable service.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        void SetDisabledStart(string serviceName);
    }
}
