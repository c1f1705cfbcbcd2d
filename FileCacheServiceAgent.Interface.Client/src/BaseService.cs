/*
 * Connects a client wrapper to a remote object published over .NET Remoting IPC and keeps the
 * proxy for subclasses to call. The constructor builds the endpoint from the subclass's ObjectUri
 * and asks Activator for a proxy. It throws if the result is the default value, then tries to
 * raise the channel sink's timeout.
 */
using TelriLin.Contracts.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;

namespace FileCacheServiceAgent.Interface.Client
{
    public abstract class BaseService<T>
    {
        protected IMspLog _logger;
        protected readonly T _remoteService;

        /// <summary>
        /// This is read from inside the base constructor, so an override must not depend on state
        /// set in the subclass constructor body.
        /// </summary>
        protected abstract string ObjectUri { get; }

        protected string FileCacheServiceAgentConnectionString
        {
            get { return String.Concat("ipc://CacheService/", ObjectUri); }
        }
        protected BaseService(IMspLog logger)
        {
            _logger = logger;
            _remoteService = (T)Activator.GetObject(typeof(T), FileCacheServiceAgentConnectionString);
            if (EqualityComparer<T>.Default.Equals(_remoteService, default(T)))
            {
                throw new ArgumentNullException("Could not get object of type " + typeof(T));
            }

            // A failure to adjust the timeout is only logged, so construction still succeeds with
            // whatever timeout the sink already had.
            try
            {
                IDictionary channelSinkProperties = ChannelServices.GetChannelSinkProperties(_remoteService);
                if (channelSinkProperties != null)
                {
                    // The value is changed only when the sink already exposes a timeout key;
                    // otherwise the proxy keeps its defaults.
                    if (channelSinkProperties.Contains("timeout"))
                    {
                        _logger.Debug("Current Timeout:" + channelSinkProperties["timeout"]);
                        channelSinkProperties["timeout"] = 300000;
                        _logger.Debug("Set Timeout:" + channelSinkProperties["timeout"]);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Set Timeout failed:" + e.StackTrace);
            }
        }
    }
}
