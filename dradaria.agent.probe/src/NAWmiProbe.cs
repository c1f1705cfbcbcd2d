using System;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi;
using Microsoft.Win32;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Tells whether a target answers WMI queries and remote registry reads with the given
    /// credentials. Where WMI or the remote registry is not implemented (Mono), the probe fails.
    /// </summary>
    public class NAWmiProbe
    {
        private readonly bool m_precheck;

        /// <param name="precheck">true: one quick test query instead of a full scan.</param>
        public NAWmiProbe(bool precheck)
        {
            m_precheck = precheck;
        }

        /// <summary>Connects and reads Win32_OperatingSystem; true when a row comes back.</summary>
        public bool WMIQueryPrecheck(WMIConnection conn, IPAddress ipaddr, IAgentLog logger)
        {
            try
            {
                conn.Connect();
                TelriLin.Common.Utility.WQLCommand command = new TelriLin.Common.Utility.WQLCommand(null, conn);
                return command.ExecuteWQL("SELECT Caption FROM Win32_OperatingSystem").Count > 0;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("WMIQueryPrecheck {0}: {1}", ipaddr, e.Message);
                return false;
            }
            finally
            {
                conn.Disconnect();
            }
        }

        /// <summary>Opens the target's HKLM remotely and reads the Windows version key.</summary>
        public bool RegistryQueryPrecheck(WMIConnection conn, IPAddress ipaddr, IAgentLog logger)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ipaddr.ToString()))
                using (RegistryKey version = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    return version != null && version.GetValue("ProductName") != null;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("RegistryQueryPrecheck {0}: {1}", ipaddr, e.Message);
                return false;
            }
        }
    }
}
