using System;
using System.Collections;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using FileCacheServiceAgent.Administration;
using FileCacheServiceAgent.Interface;
using FileCacheServiceAgent.Interface.Utilities;
using FileCacheServiceAgent.Send;
using FileCacheServiceAgent.Update;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.WindowsService;
using TelriLin.Logging;
using TelriLin.WindowsService;

namespace FileCacheServiceAgent
{
    /// <summary>
    /// The FileCacheServiceAgent Windows service. Run with no argument it is a service (also under
    /// mono-service); with "debug" it runs in the console.
    /// </summary>
    public class FileCacheService : ServiceBaseWithThreads
    {
        public FileCacheService()
        {
            ServiceName = "FileCacheServiceAgent";
        }

        public override IServiceThread CreateServiceThread() => new FileCacheServiceThread(new MspLogT<MspLogTypeFileCacheServiceAgent>());

        public static void Main(string[] args)
        {
            InitExternalDependencies(new MspLogT<MspLogTypeFileCacheServiceAgent>(),
                new WindowsServiceHelper(new MspLogT<MspLogTypeWindowsServiceHelper>()), new ServiceControllerWrapper());
            Run(new FileCacheService(), args);
        }
    }

    /// <summary>
    /// Starts the managers, attaches them to the remote objects and serves those on the IPC port
    /// (appSettings FileCacheServiceAgent.IpcPortName, default CacheService) and on TCP
    /// (FileCacheServiceAgent.TcpPort, default 15000; FileCacheServiceAgent.TcpBindTo), until stopped.
    /// </summary>
    internal class FileCacheServiceThread : ServiceThread
    {
        private const string FullClassName = "FileCacheServiceAgent.FileCacheServiceThread";
        private static readonly TimeSpan FailedDownloadsRetryPeriod = TimeSpan.FromMinutes(10);
        private readonly IMspLog _log;

        public FileCacheServiceThread(IMspLog logger) : base(logger, "FileCacheServiceThread")
        {
            _log = logger;
        }

        protected override void ThreadMain()
        {
            _log.Info($"{FullClassName}.ThreadMain => starting");
            AdministrationManager administrationManager = AdministrationManager.Instance();
            UpdateManager updateManager = UpdateManager.Instance();
            if (administrationManager.IsCachingEnabled())
                updateManager.Start();

            AdministrationObserver.Attach(administrationManager);
            UpdateServiceObserver.AttachAdministrationObserver(administrationManager);
            UpdateServiceObserver.AttachUpdateObserver(updateManager);
            SendManager.Instance().Start();
            SendServiceObserver.AttachSendObserver(SendManager.Instance());

            string portName = ConfigurationManager.AppSettings["FileCacheServiceAgent.IpcPortName"] ?? "CacheService";
            var ipcChannel = new IpcServerChannel(portName, portName);
            ChannelServices.RegisterChannel(ipcChannel, false);
            var tcpProperties = new Hashtable
            {
                ["name"] = "tcp server",
                ["port"] = int.Parse(ConfigurationManager.AppSettings["FileCacheServiceAgent.TcpPort"] ?? "15000"),
            };
            string bindTo = ConfigurationManager.AppSettings["FileCacheServiceAgent.TcpBindTo"];
            if (!string.IsNullOrEmpty(bindTo))
                tcpProperties["bindTo"] = bindTo;
            var tcpChannel = new TcpServerChannel(tcpProperties, new ClientIPServerSinkProvider { Next = new BinaryServerFormatterSinkProvider() });
            ChannelServices.RegisterChannel(tcpChannel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ValteMex.MSP.CacheService.Interface.UpdateService), "Interface", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(SendService), "SendInterface", WellKnownObjectMode.SingleCall);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ValteMex.MSP.Administration.Administration), "Administration", WellKnownObjectMode.SingleCall);
            _log.Info($"{FullClassName}.ThreadMain => serving ipc://{portName} and tcp port {tcpProperties["port"]}");

            while (WaitForStop((int)FailedDownloadsRetryPeriod.TotalMilliseconds) == WaitHandle.WaitTimeout)
                updateManager.QueueFailedDownloads(true);

            _log.Info($"{FullClassName}.ThreadMain => stopping");
            ChannelServices.UnregisterChannel(tcpChannel);
            ChannelServices.UnregisterChannel(ipcChannel);
            updateManager.Stop();
            SendManager.Instance().Stop();
        }
    }
}
