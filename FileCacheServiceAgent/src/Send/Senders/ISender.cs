using TelriLin.Contracts.FileCacheServiceAgent;

namespace FileCacheServiceAgent.Send.Senders
{
    /// <summary>
    /// Delivers one queued message of the send service.
    /// </summary>
    internal interface ISender
    {
        SendResult Send(object message);
    }
}
