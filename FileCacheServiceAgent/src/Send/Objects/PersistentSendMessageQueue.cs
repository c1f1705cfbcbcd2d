/*
 * Keeps outgoing messages in four collections (a blocking send queue, a list of failed messages
 * awaiting retry, a dictionary of completed results keyed by Id, and the one message being sent)
 * and rewrites all four as binary files under SendCacheLocation after each change, so they survive
 * a restart. Start must run first: it builds the queue and reloads the files, and the queue
 * operations throw InvalidOperationException until then. A consumer calls Take to block for the
 * next message, then reports it through MarkCompleted or MarkFailedAndWaitForRetry.
 * AddFailedMessagesToSendQueue later returns failed messages once their backoff has elapsed. All
 * changes and saves run under one lock, and each save first trims the collections if their
 * serialized size exceeds SendCacheSizeInMB.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TelriLin.Contracts.Logging;
using TelriLin.Contracts.FileCacheServiceAgent;
using System.Runtime.InteropServices;

namespace FileCacheServiceAgent.Send.Objects
{
    public class PersistentSendMessageQueue : ISendMessageQueue, IDisposable
    {
        public string SendCacheLocation { get; set; } = @"C:\ProgramData\TelriLin\FileCacheServiceAgent\sendCache";
        /// <summary>
        /// Compared, before every save, with the summed serialized size of all four collections in
        /// bytes divided by 1024 twice.
        /// </summary>
        public double SendCacheSizeInMB { get; set; } = 100d;
        /// <summary>
        /// In milliseconds, so the default is 259,200,000. Completed results older than this,
        /// judged by LastStatusChange, are dropped only when the size limit is exceeded.
        /// </summary>
        public double CompletedQueueRetentionPeriod { get; set; } = TimeSpan.FromDays(3d).TotalMilliseconds;

        private readonly IMspLog _log;
        private readonly string ClassName = "PersistentSendMessageQueue";
        /// <summary>
        /// Monitor locks are reentrant, so AddFailedMessagesToSendQueue can call Add while already
        /// holding this lock.
        /// </summary>
        private readonly object _messageQueueLock = new object();
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Created in Start rather than in the constructor, so it stays null until then; Dispose
        /// allows for that with ?.
        /// </summary>
        private BlockingCollection<SendInfo> _sendQueue;
        private List<SendInfo> _failedWaitingForRetryQueue;
        private Dictionary<Guid, SendResult> _completedQueue;
        /// <summary>
        /// The message most recently returned by Take, until it is re-added, completed or failed.
        /// </summary>
        private SendInfo _messageInProgress;

        public bool IsStarted() { return _started; }
        private bool _started;

        public PersistentSendMessageQueue(IMspLog<MspLogTypeSendManager> log, IFileSystem fileSystem)
        {
            _log = log;
            _fileSystem = fileSystem;
            _started = false;
        }

        public void Start()
        {
            _log.Debug("Starting PersistentSendMessageQueue...");
            _log.Debug("    Send Cache Location = " + SendCacheLocation);
            _log.Debug($"    Send Cache Size     = {SendCacheSizeInMB} MB");

            // Must exist before ReadFromStorage, which adds reloaded messages to it. A second
            // Start replaces the queue and rereads the files.
            _sendQueue = new BlockingCollection<SendInfo>();
            ReadFromStorage();
            _started = true;
        }

        public void Stop()
        {
            // Only clears the flag: collections and files are kept, and a thread already blocked
            // in Take keeps waiting.
            _started = false;
        }

        public void Add(SendInfo sendInfo)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            lock (_messageQueueLock)
            {
                // Stops the same Id from also being saved to MessageInProgress.bin, which on
                // restart would be queued a second time next to its SendQueue.bin copy.
                ResetMessageInProgressIfNeeded(sendInfo);
                _sendQueue.Add(sendInfo);
                SaveToStorage();
            }
        }

        public SendResult GetStatus(Guid id)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            SendResult result;

            lock (_messageQueueLock)
            {
                // The order of checks settles an Id found in several places: completed wins, then
                // pending, then failed, then in progress.
                if (_completedQueue.TryGetValue(id, out result)) // result is assigned here
                    result = _completedQueue[id];

                else if (_sendQueue.Any(i => i.Id == id))
                    result = new SendResult(SendStatus.Pending);

                else if (_failedWaitingForRetryQueue.Any(i => i.Id == id))
                    result = new SendResult(SendStatus.FailedWaitingForRetry);

                else if (_messageInProgress?.Id == id)
                    result = new SendResult(SendStatus.InProgress);

                else
                    result = new SendResult(SendStatus.NotFound);

                _log.Info($"Result for message [Id=\"{id}\"] is (Status={result.Status}, LastStatusChange={result.LastStatusChange}, ErrorMessage={result.ErrorMessage})");
            }

            return result;
        }

        public SendInfo Take(CancellationToken cancellationToken)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            // Blocks outside the lock so other callers can add or query while this thread waits;
            // cancellation throws OperationCanceledException.
            SendInfo sendInfo = _sendQueue.Take(cancellationToken);

            lock (_messageQueueLock)
            {
                // Nothing is saved here, so until the next save the files still list this message
                // in SendQueue.bin.
                _messageInProgress = sendInfo;
            }

            return sendInfo;
        }

        public void MarkCompleted(SendInfo sendInfo, SendResult sendResult)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            lock (_messageQueueLock)
            {
                ResetMessageInProgressIfNeeded(sendInfo);
                // Dictionary.Add throws ArgumentException for an Id that is already completed,
                // after the in-progress slot has already been cleared.
                _completedQueue.Add(sendInfo.Id, sendResult);
                SaveToStorage();
            }
        }

        public void MarkFailedAndWaitForRetry(SendInfo sendInfo, SendResult sendResult)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            lock (_messageQueueLock)
            {
                ResetMessageInProgressIfNeeded(sendInfo);
                // NumberOfAttempts and LastAttempt come from the caller's SendInfo as they are;
                // the retry backoff reads them.
                _failedWaitingForRetryQueue.Add(sendInfo);
                SaveToStorage();
            }
        }

        public void AddFailedMessagesToSendQueue(int sendRetryInterval)
        {
            if (!IsStarted())
                throw new InvalidOperationException("PersistentSendMessageQueue is not started!");

            lock (_messageQueueLock)
            {
                int i;
                // Walks backwards so that removing the current item leaves the unvisited indices
                // unchanged.
                for (i = _failedWaitingForRetryQueue.Count - 1; i >= 0; i--)
                {
                    SendInfo sendInfo = _failedWaitingForRetryQueue[i];
                    double timeSinceLastAttempts = DateTime.UtcNow.Subtract(sendInfo.LastAttempt).TotalMilliseconds;

                    // Linear backoff. For example, an interval of 60000 with 3 attempts makes a
                    // message eligible once more than 180,000 ms have passed since LastAttempt.
                    // With 0 attempts it is eligible at once.
                    if (timeSinceLastAttempts > sendRetryInterval * sendInfo.NumberOfAttempts)
                    {
                        _failedWaitingForRetryQueue.Remove(sendInfo);
                        _log.Debug($"Moving failed message {sendInfo} back to send queue...");
                        // Re-enters the held lock and does a full save for each message moved.
                        Add(sendInfo);
                    }
                }
            }
        }

        private void ResetMessageInProgressIfNeeded(SendInfo sendInfo)
        {
            // With nothing in progress, the Id is compared with null, which is false, so nothing
            // changes.
            if (sendInfo.Id == _messageInProgress?.Id)
                _messageInProgress = null;
        }

        // ************* Storage (Start)***********

        private void ReadFromStorage()
        {
            // A missing, empty or unreadable file yields null, and the collection then starts
            // empty.
            _completedQueue = ReadFromStorageFile<Dictionary<Guid, SendResult>>("CompletedQueue.bin") ?? new Dictionary<Guid, SendResult>();
            _failedWaitingForRetryQueue = ReadFromStorageFile<List<SendInfo>>("FailedWaitingForRetryQueue.bin") ?? new List<SendInfo>();

            // The interrupted message is queued ahead of the saved send queue so it is retried
            // first; it is not restored as in progress.
            SendInfo sendInfo = ReadFromStorageFile<SendInfo>("MessageInProgress.bin");
            if (sendInfo != null)
                _sendQueue.Add(sendInfo);

            SendInfo[] sendQueue = ReadFromStorageFile<SendInfo[]>("SendQueue.bin");
            if (sendQueue != null)
            {
                foreach (SendInfo i in sendQueue)
                    _sendQueue.Add(i);
            }
        }

        private T ReadFromStorageFile<T>(string fileName)
        {
            T storageFileObject = default;
            string fileLocation = _fileSystem.Path.Combine(SendCacheLocation, fileName);
            _log.Debug("Reading file \"" + fileLocation + "\"...");

            try
            {
                if (_fileSystem.File.Exists(fileLocation))
                {
                    using (Stream stream = _fileSystem.File.OpenRead(fileLocation))
                    {
                        if (stream.Length > 0)
                        {
                            BinaryFormatter deserializer = new BinaryFormatter();
                            // Restricts deserialization to the types listed in QueueTypeBinder;
                            // any other type throws.
                            deserializer.Binder = new QueueTypeBinder();
                            storageFileObject = (T)deserializer.Deserialize(stream);
                        }
                        else
                        {
                            _log.Debug("File \"" + fileLocation + "\" is empty, skipping.");
                        }
                    }
                }
                else
                {
                    _log.Info("File \"" + fileLocation + "\" doesn't exist, skipping.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a type the binder rejects or a cast mismatch, is only
                // logged, so Start carries on with the default value.
                _log.Error("Error when reading file \"" + fileLocation + "\": " + ex.Message, ex);
            }

            return storageFileObject;
        }

        private void SaveToStorage()
        {
            CleanQueueIfNeeded();

            // A null in-progress message still produces an empty file, which ReadFromStorageFile
            // reads back as null.
            SaveToStorageFile("MessageInProgress.bin", _messageInProgress);
            SaveToStorageFile("CompletedQueue.bin", _completedQueue);
            SaveToStorageFile("FailedWaitingForRetryQueue.bin", _failedWaitingForRetryQueue);
            // Snapshot in queue order, so the reload re-adds the messages in the same order.
            SaveToStorageFile("SendQueue.bin", _sendQueue.ToArray());
        }

        private void SaveToStorageFile(string fileName, object o)
        {
            // If the directory cannot be created, the write is skipped and only the log records
            // it.
            if (!CheckDirectoryExistence())
            {
                return;
            }

            string fileLocation = _fileSystem.Path.Combine(SendCacheLocation, fileName);
            _log.Debug("Saving file \"" + fileLocation + "\"...");

            try
            {
                // File.Create truncates any existing file, so a null object leaves it empty rather
                // than stale.
                using (Stream stream = _fileSystem.File.Create(fileLocation))
                {
                    if (o != null)
                    {
                        BinaryFormatter serializer = new BinaryFormatter();
                        serializer.Serialize(stream, o);
                    }
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when saving file \"" + fileLocation + "\": " + ex.Message, ex);
            }
        }

        private bool CheckDirectoryExistence()
        {
            try
            {
                if (!_fileSystem.Directory.Exists(SendCacheLocation))
                {
                    _fileSystem.Directory.CreateDirectory(SendCacheLocation);
                }
                return true;
            }
            catch (Exception ex)
            {
                _log.Error($"{ClassName}.CheckDirectoryExistence => couldn't create or access directory [{SendCacheLocation}]. " +
                    ex.ToString());

                return false;
            }
        }

        private void CleanQueueIfNeeded()
        {
            // Serializes every collection into memory to measure it, so each save costs roughly
            // two serializations.
            double queueTotalSizeInMB = GetQueueTotalSizeInMB();
            if (queueTotalSizeInMB > SendCacheSizeInMB)
            {
                _log.Info($"Send cache size exceeded the allocated space ({queueTotalSizeInMB} > {SendCacheSizeInMB}), cleaning cache...");
                // Cleans in this order: aged completed results, then the oldest failed messages,
                // then queued messages.
                CleanCompletedQueue();
                CleanFailedQueue();
                CleanSendQueue();
            }
        }

        private void CleanCompletedQueue()
        {
            // Removes only results past the retention period, however much space remains, so the
            // cache can stay over the limit afterwards.
            _completedQueue.Where(i => DateTime.UtcNow.Subtract(i.Value.LastStatusChange).TotalMilliseconds > CompletedQueueRetentionPeriod)
                .Select(i => i.Key).ToList()
                .ForEach(k =>
                {
                    _log.Debug($"Removing message [Id={k}] from completed queue");
                    _completedQueue.Remove(k);
                });
        }

        private void CleanFailedQueue()
        {
            // Oldest Created first. The ToList copy lets items be removed from the list during the
            // loop, and it stops once the size is below the limit.
            foreach (var sendInfo in _failedWaitingForRetryQueue.OrderBy(i => i.Created).Select(i => i).ToList())
            {
                if (GetQueueTotalSizeInMB() < SendCacheSizeInMB)
                    break;

                _log.Debug($"Removing message [{sendInfo}] from failed queue");
                _failedWaitingForRetryQueue.Remove(sendInfo);
            }
        }

        private void CleanSendQueue()
        {
            // Takes from the head of the queue (oldest first) until the size is below the limit or
            // the queue is empty. Dropped messages then report NotFound.
            while (GetQueueTotalSizeInMB() >= SendCacheSizeInMB)
            {
                if (!_sendQueue.TryTake(out SendInfo sendInfo, TimeSpan.Zero))
                    break;

                _log.Debug($"Removing message [{sendInfo}] from send queue");
            }
        }

        private double GetQueueTotalSizeInMB()
        {
            // For example, 52,428,800 bytes in total gives 52,428,800 / 1024 / 1024 = 50 MB.
            return
                ((GetObjectSize(_sendQueue.ToArray()) +
                GetObjectSize(_completedQueue) +
                GetObjectSize(_failedWaitingForRetryQueue) +
                GetObjectSize(_messageInProgress)) / 1024d / 1024d);
        }

        private long GetObjectSize(object o)
        {
            if (o == null)
                return 0;

            using (var stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, o);
                return stream.Length;
            }
        }

        /// <summary>
        /// Admits only the types that SaveToStorage writes: the queues, their string messages and
        /// the results; a file holding any other type is not read.
        /// </summary>
        private sealed class QueueTypeBinder : SerializationBinder
        {
            /// <summary>
            /// The Guid equality comparer is listed because a serialized Dictionary carries its
            /// comparer with it.
            /// </summary>
            private static readonly Type[] AllowedTypes =
            {
                typeof(SendInfo), typeof(SendInfo[]), typeof(List<SendInfo>), typeof(Dictionary<Guid, SendResult>),
                typeof(KeyValuePair<Guid, SendResult>), typeof(KeyValuePair<Guid, SendResult>[]), EqualityComparer<Guid>.Default.GetType(),
                typeof(SendResult), typeof(SendStatus), typeof(Guid), typeof(DateTime), typeof(string),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // With throwOnError false, an unresolved name gives null. The match is exact, so
                // derived types are rejected as well.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || Array.IndexOf(AllowedTypes, type) < 0)
                    throw new SerializationException("Type [" + typeName + "] is not allowed in the send queue's files.");
                return type;
            }
        }

        // ************* Storage (End)***********

        #region Dispose Pattern
        protected virtual void Dispose(bool disposing)
        {
            // The class has no finalizer, so a call with false does nothing.
            if (disposing)
            {
                lock (_messageQueueLock)
                {
                    // Taken under the lock so that disposal cannot overlap an Add or a save in
                    // progress.
                    _sendQueue?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
