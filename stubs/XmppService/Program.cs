// Stand-in for the agent's XMPP ("reactive management") service, a separate program that is not
// part of this project. It serves IReqactiveXMPPInterface over IPC remoting on the port and object
// name that ReactiveManagerXMPP calls, and prints each received object with its route instead of
// passing it on to an XMPP server.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using dradaria.agent.ReactiveXMPPInterface;
using Newtonsoft.Json;

namespace XmppService
{
    /// <summary>
    /// The served object: prints "route: object as JSON" and raises Received.
    /// </summary>
    public class XmppServiceObject : MarshalByRefObject, IReqactiveXMPPInterface
    {
        public static event Action<string, object> Received;

        public void XMPPSend(string route, object obj)
        {
            Console.WriteLine("{0}: {1}", route, JsonConvert.SerializeObject(obj));
            Received?.Invoke(route, obj);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public static class Program
    {
        public const string PortName = "ReactiveManagerXMPPIpcChannel";
        public const string ObjectUri = "RemotingObjectReactiveDll";

        /// <summary>
        /// Registers the server channel and the object; Stop() on the result ends serving.
        /// </summary>
        public static IpcServerChannel Start()
        {
            Hashtable properties = new Hashtable { { "name", PortName }, { "portName", PortName } };
            IpcServerChannel channel = new IpcServerChannel(properties, new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(XmppServiceObject), ObjectUri, WellKnownObjectMode.Singleton);
            return channel;
        }

        public static void Stop(IpcServerChannel channel)
        {
            channel.StopListening(null);
            ChannelServices.UnregisterChannel(channel);
        }

        public static void Main()
        {
            IpcServerChannel channel = Start();
            Console.WriteLine("XMPP service stand-in listening on ipc://{0}/{1}", PortName, ObjectUri);
            Console.Out.Flush();
            // Runs until killed.
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
