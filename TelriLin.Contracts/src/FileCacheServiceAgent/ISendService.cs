using System;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// Send side of the File Cache Service Agent: queues a message for a named handler.
    /// </summary>
    public interface ISendService
    {
        Guid Send(object message, string handlerType);
        SendResult GetStatus(Guid id);
    }
}
