using System;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    /// <summary>
    /// What the service attaches behind its remote send object.
    /// </summary>
    public interface ISendObserver
    {
        Guid Send(object message, string handlerType);
        SendResult GetStatus(Guid id);
    }
}
