using System;
using dradaria.agent.module.tunnel_common.io;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// Passes messages between the agent's tasks and its tunnel and UI components: the tunnel
    /// component subscribes to TunnelsShutDown.
    /// </summary>
    public static class UIMessageExchange
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(UIMessageExchange)));

        public static event ShutDownTunnels TunnelsShutDown;

        /// <summary>
        /// Asks the tunnel component to close the UDP and HTTPS tunnels of a remote control task.
        /// </summary>
        public static void shutDownAllUDPAndHTTPTunnels(TunnelProperties tunnelProperties)
        {
            ShutDownTunnels handlers = TunnelsShutDown;
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("shutDownAllUDPAndHTTPTunnels: task [{0}], {1} listener(s)", tunnelProperties.RemoteControlTaskId, handlers == null ? 0 : handlers.GetInvocationList().Length);
            if (handlers != null)
                handlers(tunnelProperties);
        }
    }
}

namespace dradaria.agent.module.tunnel_common.io
{
    /// <summary>
    /// Which tunnels a message is about.
    /// </summary>
    [Serializable]
    public class TunnelProperties
    {
        public string RemoteControlTaskId { get; set; }
    }

    public delegate void ShutDownTunnels(TunnelProperties tunnelProperties);
}
