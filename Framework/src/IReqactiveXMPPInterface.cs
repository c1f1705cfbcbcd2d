using System;

namespace dradaria.agent.ReactiveXMPPInterface
{
    /// <summary>
    /// The remoting contract of the agent's XMPP service: route names the sender, obj is the
    /// payload ([Serializable] or MarshalByRefObject).
    /// </summary>
    public interface IReqactiveXMPPInterface
    {
        void XMPPSend(string route, object obj);
    }
}
