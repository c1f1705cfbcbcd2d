using System;
using TelriLin.Contracts.Logging;

namespace dradaria.agent.framework.wmi
{
    /// <summary>
    /// The WMI connection of TelriLin.Common under the agent's name: local root\cimv2 until
    /// HostName, UserName and Password are set.
    /// </summary>
    public class WMIConnection : TelriLin.Common.Utility.WMIConnection
    {
        public WMIConnection()
            : base((IMspLog)null, false)
        {
        }
    }
}
