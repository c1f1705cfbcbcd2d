using System;
using System.Net;
using System.Net.Sockets;

namespace dradaria.agent.probe
{
    /// <summary>Tells whether a TCP port of a target accepts connections.</summary>
    public class NAPortProbe
    {
        private readonly int m_timeoutMs;

        public NAPortProbe() : this(3000)
        {
        }

        public NAPortProbe(int timeoutMs)
        {
            m_timeoutMs = timeoutMs;
        }

        /// <summary>True when a connection to ipaddr:port opens within the timeout.</summary>
        public bool TCPScan(IPAddress ipaddr, int port)
        {
            using (TcpClient client = new TcpClient(ipaddr.AddressFamily))
            {
                try
                {
                    IAsyncResult connecting = client.BeginConnect(ipaddr, port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(m_timeoutMs))
                        return false;
                    client.EndConnect(connecting);
                    return client.Connected;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }
    }
}
