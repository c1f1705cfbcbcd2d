/*
 * Sets up one process-wide IPC remoting client when Instance is first used, and obtains a proxy to
 * a remote XMPP object. XMPPSend forwards objects through that proxy and reports success as a
 * bool. If setup fails, the proxy stays null and every later send returns false; nothing retries
 * the setup.
 */
using System;
using System.ServiceProcess;
using dradaria.agent.framework;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using dradaria.agent.ReactiveXMPPInterface;
using System.Runtime.Remoting.Messaging;

namespace dradaria.agent.ReactiveManagement
{
    public class ReactiveManagerXMPP
    {
        /// <summary>
        /// Setup errors are logged under AgentActionMessageHandler's logger name.
        /// </summary>
        static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(AgentActionMessageHandler)));
        public static readonly ReactiveManagerXMPP Instance = new ReactiveManagerXMPP();
        /// <summary>
        /// Null whenever Init failed; it is set only during construction.
        /// </summary>
        IReqactiveXMPPInterface remotingObject;

        private ReactiveManagerXMPP()
        {
            Init();
        }
        private void Init()
        {
            try
            {
                // The properties form of the constructor, which Mono also accepts.
                IpcClientChannel clientChannel = new IpcClientChannel(new System.Collections.Hashtable { { "name", "xmpp" } }, null);
                // Registering a channel whose name "xmpp" is already registered throws; the catch
                // then logs it and leaves remotingObject null. Mono's IPC channel cannot be secured.
                ChannelServices.RegisterChannel(clientChannel, Type.GetType("Mono.Runtime") == null);
                // GetObject only builds a proxy without contacting the server, so a missing server
                // shows up later as an exception inside XMPPSend.
                remotingObject = (IReqactiveXMPPInterface)Activator.GetObject(typeof(IReqactiveXMPPInterface), "ipc://ReactiveManagerXMPPIpcChannel/RemotingObjectReactiveDll");
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error("Init: Exception: " + ex.Message);
            }

        }

        /// <summary>
        /// The caller supplies logger, and it may be null, in which case send failures go unlogged.
        /// </summary>
        public bool XMPPSend(AgentLog logger, Object obj)
        {
            bool bSuccess = true;

            try
            {
                if (remotingObject != null)
                {
                    remotingObject.XMPPSend("dradaria.agent.ReactiveManagementDll.XMPPSend", obj);
                }
                else
                {
                    // Returns false, without logging, when setup never produced a proxy.
                    bSuccess = false;
                }
            }
            catch (Exception ex)
            {
                if (logger != null && logger.IsErrorEnabled)
                    logger.ErrorFormat("XMPPSend: Exception: " + ex.Message);
                bSuccess = false;
            }

            return bSuccess;
        }
    }
}
