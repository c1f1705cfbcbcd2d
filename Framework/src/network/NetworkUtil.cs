using System;
using System.Net.Sockets;

namespace dradaria.agent.framework.network
{
    /// <summary>
    /// Network checks.
    /// </summary>
    public static class NetworkUtil
    {
        /// <summary>
        /// true when a TCP connection to host:port opens within timeoutMs.
        /// </summary>
        public static bool IsTcpPortOpen(string host, int port, int timeoutMs)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(host, port).Wait(timeoutMs) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
