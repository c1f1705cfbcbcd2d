/*
 * Holds one queued message together with its handler name and the Id, timestamps and attempt count
 * that the send queue uses for status, retry backoff and cleanup.
 */
using System;

namespace FileCacheServiceAgent.Send.Objects
{
    /// <summary>
    /// Needed for BinaryFormatter. Message is an object, so its value must also be serializable and
    /// pass the queue's type binder when it is read back.
    /// </summary>
    [Serializable]
    public class SendInfo
    {
        public Guid Id { get; set; }
        public object Message { get; set; }
        public string HandlerType { get; set; }
        public int NumberOfAttempts { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastAttempt { get; set; }

        public SendInfo(object message, string handlerType)
        {
            Id = Guid.NewGuid();
            Message = message;
            HandlerType = handlerType;
            // UTC, because the queue compares it with DateTime.UtcNow.
            Created = DateTime.UtcNow;
        }

        public override string ToString()
        {
            return $"[Id=\"{Id}\", HandlerType=\"{HandlerType}\", Created=\"{Created}\"]";
        }
    }
}
