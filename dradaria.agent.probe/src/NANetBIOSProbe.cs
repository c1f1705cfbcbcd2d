using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace dradaria.agent.probe
{
    /// <summary>
    /// NetBIOS node status query (RFC 1002, UDP 137): the target's computer name, workgroup or
    /// domain, logged-on user and MAC address.
    /// </summary>
    public class NANetBIOSProbe
    {
        public enum NBT_ATTRIBUTES
        {
            NAME,
            DOMAIN,
            USER,
            MAC
        }

        private readonly int m_timeoutMs;

        public NANetBIOSProbe() : this(2000)
        {
        }

        public NANetBIOSProbe(int timeoutMs)
        {
            m_timeoutMs = timeoutMs;
        }

        /// <summary>True when the target answered; csprops holds what its name table gave.</summary>
        public bool AssetScan(IPAddress ipaddr, out Dictionary<NBT_ATTRIBUTES, string> csprops)
        {
            csprops = new Dictionary<NBT_ATTRIBUTES, string>();
            // Header: id, flags 0, one question. Name "*" in first-level encoding, type NBSTAT.
            byte[] query = new byte[50];
            query[0] = 0x4E; query[1] = 0x42; query[5] = 1;
            query[12] = 0x20;
            byte[] name = new byte[16];
            name[0] = (byte)'*';
            for (int i = 0; i < 16; i++)
            {
                query[13 + 2 * i] = (byte)('A' + (name[i] >> 4));
                query[14 + 2 * i] = (byte)('A' + (name[i] & 0x0F));
            }
            query[47] = 0x21; query[49] = 0x01;

            byte[] reply;
            using (UdpClient udp = new UdpClient(ipaddr.AddressFamily))
            {
                udp.Client.ReceiveTimeout = m_timeoutMs;
                udp.Connect(ipaddr, 137);
                udp.Send(query, query.Length);
                IPEndPoint from = null;
                try
                {
                    reply = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            // Answer: 12-byte header, 34-byte name, type, class, TTL, length, then the names.
            int pos = 12 + 34 + 10;
            if (reply.Length <= pos || reply[2] >> 7 == 0)
                return false;
            int count = reply[pos++];
            for (int i = 0; i < count && pos + 18 <= reply.Length; i++, pos += 18)
            {
                string entry = Encoding.ASCII.GetString(reply, pos, 15).TrimEnd(' ', '\0');
                byte suffix = reply[pos + 15];
                bool group = (reply[pos + 16] & 0x80) != 0;
                NBT_ATTRIBUTES? attribute = suffix == 0x00 ? (group ? NBT_ATTRIBUTES.DOMAIN : NBT_ATTRIBUTES.NAME)
                    : suffix == 0x03 && !group ? NBT_ATTRIBUTES.USER : (NBT_ATTRIBUTES?)null;
                if (attribute.HasValue && !csprops.ContainsKey(attribute.Value))
                    csprops[attribute.Value] = entry;
            }
            if (pos + 6 <= reply.Length)
                csprops[NBT_ATTRIBUTES.MAC] = BitConverter.ToString(reply, pos, 6);
            return true;
        }
    }
}
