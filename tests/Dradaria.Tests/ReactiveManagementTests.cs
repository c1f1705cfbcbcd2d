using System;
using System.Collections;
using System.Collections.Generic;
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
    }
}
