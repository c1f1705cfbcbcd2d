using System;
using System.Net;
using System.Runtime.InteropServices;
using dradaria.agent.framework;

namespace dradaria.agent.probe
{
    /// <summary>
    /// The MAC address of a target on the local network through the ARP of iphlpapi.dll
    /// (SendARP). Where iphlpapi.dll is missing, the call throws DllNotFoundException.
    /// </summary>
    public static class NAWinHelper
    {
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint macLength);

        /// <summary>True and mac "XX-XX-.." when the target answered ARP.</summary>
        public static bool GetRealMAC(IPAddress ipaddr, ref string strMac)
        {
            return SendArp(ipaddr, ref strMac) == 0;
        }

        /// <summary>Returns SendARP's Win32 error code, 0 on success.</summary>
        internal static int SendArp(IPAddress ipaddr, ref string strMac)
        {
            byte[] mac = new byte[6];
            uint length = (uint)mac.Length;
            int result = SendARP(BitConverter.ToUInt32(ipaddr.GetAddressBytes(), 0), 0, mac, ref length);
            if (result == 0)
                strMac = BitConverter.ToString(mac, 0, (int)length);
            return result;
        }
    }

    /// <summary>SendARP with its error code handed back instead of thrown.</summary>
    public static class NASafeInvoke
    {
        /// <summary>
        /// True with the MAC of ip; except gets SendARP's error code. Throws when iphlpapi.dll is
        /// not present.
        /// </summary>
        public static bool GetRealMacNEW(string ip, ref string strMac, ref uint except, IAgentLog logger)
        {
            except = (uint)NAWinHelper.SendArp(IPAddress.Parse(ip), ref strMac);
            if (except != 0 && logger.IsDebugEnabled)
                logger.DebugFormat("SendARP {0} failed: {1}", ip, except);
            return except == 0;
        }
    }
}
