/*
 * Remotable entry point that forwards send requests, and status lookups by the returned Guid, to
 * the shared SendServiceObserver singleton.
 */
using System;
using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Interface
{
  public class SendService : MarshalByRefObject
  {
    public Guid Send(object message, string handlerType)
    {
      return SendServiceObserver.Instance().Send(message, handlerType);
    }

    public SendResult GetStatus(Guid id) => SendServiceObserver.Instance().GetStatus(id);
  }
}
