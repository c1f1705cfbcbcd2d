/*
 * Forwards send requests and status queries to the remote object at the SendInterface URI and
 * returns its results unchanged. The base constructor has already built the proxy, so each call
 * here is a direct remote invocation.
 */
using System;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface.Client
{
    public class SendService :
        BaseService<FileCacheServiceAgent.Interface.SendService>,
        ISendService
    {
        protected override string ObjectUri
        {
            get { return "SendInterface"; }
        }

        public SendService(IMspLog logger): base(logger) { }

        #region Implementation of ISendService

        public Guid Send(object message, string handlerType)
        {
            return _remoteService.Send(message, handlerType);
        }

        public SendResult GetStatus(Guid id)
        {
            return _remoteService.GetStatus(id);
        }

        #endregion
    }
}
