namespace FileCacheServiceAgent.DiagnosticTool
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// CachingRelocationException class.
    /// </summary>
    [Serializable]
    internal class CachingRelocationException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public CachingRelocationException()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public CachingRelocationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor with message and inner exception.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public CachingRelocationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor with info and context.
        /// </summary>
        /// <param name="info">SerializationInfo info.</param>
        /// <param name="context">StreamingContext context.</param>
        protected CachingRelocationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
