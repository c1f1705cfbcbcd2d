using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using dradaria.agent.framework;
using dradaria.agent.ReactiveManagement;
using Xunit;

namespace Dradaria.Tests
{
    public class ReactiveManagementTests
    {
        private static readonly AgentLog Log = new AgentLog(log4net.LogManager.GetLogger(typeof(ReactiveManagementTests)));

        [Fact]
        public void XMPPSend_DeliversObjectWithRouteToService()
        {
            var received = new List<Tuple<string, object>>();
            Action<string, object> record = (route, obj) => received.Add(Tuple.Create(route, obj));
            var channel = XmppService.Program.Start();
            XmppService.XmppServiceObject.Received += record;
            try
            {
                bool sent = ReactiveManagerXMPP.Instance.XMPPSend(Log, new Hashtable { { "Action", "Reboot" } });

                Assert.True(sent);
                var call = Assert.Single(received);
                Assert.Equal("dradaria.agent.ReactiveManagementDll.XMPPSend", call.Item1);
                Assert.Equal("Reboot", ((Hashtable)call.Item2)["Action"]);
            }
            finally
            {
                XmppService.XmppServiceObject.Received -= record;
                XmppService.Program.Stop(channel);
            }
        }

        [Fact]
        public void XMPPSend_WithoutService_ReturnsFalse()
        {
            Assert.False(ReactiveManagerXMPP.Instance.XMPPSend(Log, "hello"));
        }

        [Fact]
        public void XMPPSend_AfterFailedSetup_ReturnsFalse()
        {
            // In a domain where another channel already holds the name "xmpp", the setup fails.
            // Two calls, because Mono sets the manager up when it compiles a method that names it.
            AppDomain domain = AppDomain.CreateDomain("xmpp-taken", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(TakeChannelName);
                domain.DoCallBack(Send);
                Assert.False((bool)domain.GetData("sent"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void TakeChannelName()
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(new Hashtable { { "name", "xmpp" } }, null), false);
        }

        private static void Send()
        {
            AppDomain.CurrentDomain.SetData("sent", ReactiveManagerXMPP.Instance.XMPPSend(Log, "hello"));
        }
    }
}
