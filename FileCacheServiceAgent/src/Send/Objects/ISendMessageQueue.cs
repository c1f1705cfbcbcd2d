namespace FileCacheServiceAgent.Send.Objects
{

    using System;
    using System.Threading;
    using TelriLin.Contracts.FileCacheServiceAgent;

    /// <summary>
    /// Defines a queue for <see cref="SendInfo"/>s.
    /// </summary>
    public interface ISendMessageQueue : IDisposable
    {
        /// <summary>
        /// Starts the queue.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the queue, as the counterpart of Start; a queue stopped this way can then be
        /// disposed through IDisposable.
        /// </summary>
        void Stop();

        /// <summary>
        /// Adds a new <see cref="SendInfo"/> to the queue, or logs the <paramref name="sendInfo"/> as already completed 
        /// is the same Hash have already been completed within the <see cref="CompletedQueueRetentionPeriod"/> retention period.
        /// </summary>
        void Add(SendInfo sendInfo);

        /// <summary>
        /// Gets the status of the <see cref="SendInfo"/> with the specified <paramref name="id"/>.
        /// </summary>
        SendResult GetStatus(Guid id);

        /// <summary>
        /// Blocks until a message is available or the cancellation token is signalled, so consumer
        /// loops should pass a token they can cancel on shutdown.
        /// </summary>
        SendInfo Take(CancellationToken cancellationToken);
        /// <summary>
        /// Records the final result for the message; GetStatus reports this result for its id
        /// afterwards.
        /// </summary>
        void MarkCompleted(SendInfo sendInfo, SendResult sendResult);
        /// <summary>
        /// Records the failure and holds the message aside until AddFailedMessagesToSendQueue moves
        /// it back for another attempt.
        /// </summary>
        void MarkFailedAndWaitForRetry(SendInfo sendInfo, SendResult sendResult);
        /// <summary>
        /// Requeues failed messages according to the given retry interval.
        /// </summary>
        void AddFailedMessagesToSendQueue(int sendRetryInterval);

        /// <summary>
        /// Specifies the local, absolute path to the directory where the queue stores its messages.
        /// </summary>
        string SendCacheLocation { get; set; }

        /// <summary>
        /// Gets or sets the size of the send cache, in MB.
        /// </summary>
        double SendCacheSizeInMB { get; set; }

        /// <summary>
        /// Gets or sets the maximum retention period for Completed messages, in minutes.
        /// </summary>
        double CompletedQueueRetentionPeriod { get; set; }
    }

}
