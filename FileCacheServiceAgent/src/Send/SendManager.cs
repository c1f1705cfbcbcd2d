using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Abstractions;
using System.Threading;
using FileCacheServiceAgent.Administration;
using FileCacheServiceAgent.Send.Objects;
using FileCacheServiceAgent.Send.Senders;
using TelriLin.Common.Utility;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;

namespace FileCacheServiceAgent.Send
{
    /// <summary>
    /// Answers the send service: queues each message in PersistentSendMessageQueue and hands it to
    /// the sender of its handler type ("PatchMetadata"). A failed send is retried after
    /// SendRetryIntervalSeconds times the attempts made, until MaxSendAttempts, then it is failed
    /// for good (appSettings FileCacheServiceAgent.SendRetryIntervalSeconds and .MaxSendAttempts).
    /// </summary>
    public class SendManager : ISendObserver
    {
        private const string FullClassName = "FileCacheServiceAgent.Send.SendManager";
        private static SendManager _instance;
        private readonly IMspLog<MspLogTypeSendManager> _log = new MspLogT<MspLogTypeSendManager>();
        private readonly int _sendRetryIntervalMilliseconds = 1000 * int.Parse(ConfigurationManager.AppSettings["FileCacheServiceAgent.SendRetryIntervalSeconds"] ?? "60");
        private readonly int _maxSendAttempts = int.Parse(ConfigurationManager.AppSettings["FileCacheServiceAgent.MaxSendAttempts"] ?? "5");
        private readonly Dictionary<string, ISender> _senders;
        private readonly PersistentSendMessageQueue _queue;
        private CancellationTokenSource _cancel;
        private Thread _sendThread, _retryThread;

        public static SendManager Instance() => _instance ?? (_instance = new SendManager());

        private SendManager()
        {
            _queue = new PersistentSendMessageQueue(_log, new FileSystem());
            // The sender fetches the Perun metadata through this service's own update interface.
            var downloadUtility = new DownloadUtility(new MspLogT<MspLogTypeDownloadUtility>(), new Interface.Client.UpdateService(_log));
            _senders = new Dictionary<string, ISender>
            {
                { "PatchMetadata", new PatchMetadataSender(_log, downloadUtility, new FileIoUtility(_log)) },
            };
        }

        public void Start()
        {
            var configuration = AdministrationManager.Instance().Configuration;
            _queue.SendCacheLocation = configuration.SendCacheLocation;
            _queue.SendCacheSizeInMB = configuration.SendCacheSizeInMBs;
            _queue.Start();
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            _sendThread = new Thread(() => SendLoop(token)) { IsBackground = true, Name = "Send" };
            _retryThread = new Thread(() => RetryLoop(token)) { IsBackground = true, Name = "SendRetry" };
            _sendThread.Start();
            _retryThread.Start();
        }

        public void Stop()
        {
            _cancel?.Cancel();
            _sendThread?.Join(TimeSpan.FromMinutes(1));
            _retryThread?.Join(TimeSpan.FromMinutes(1));
            _queue.Stop();
        }

        public Guid Send(object message, string handlerType)
        {
            var sendInfo = new SendInfo(message, handlerType);
            _queue.Add(sendInfo);
            _log.Info($"{FullClassName}.Send => queued message {sendInfo}");
            return sendInfo.Id;
        }

        public SendResult GetStatus(Guid id) => _queue.GetStatus(id);

        private void SendLoop(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    SendInfo sendInfo = _queue.Take(token);
                    sendInfo.NumberOfAttempts++;
                    sendInfo.LastAttempt = DateTime.UtcNow;
                    SendResult result = _senders.TryGetValue(sendInfo.HandlerType ?? string.Empty, out ISender sender)
                        ? sender.Send(sendInfo.Message)
                        : new SendResult(SendStatus.PermanentlyFailed, "No sender for handler type " + sendInfo.HandlerType);
                    _log.Info($"{FullClassName}.SendLoop => message {sendInfo}, attempt {sendInfo.NumberOfAttempts}: {result.Status} {result.ErrorMessage}");
                    if (result.Status == SendStatus.Finished || sender == null || sendInfo.NumberOfAttempts >= _maxSendAttempts)
                        _queue.MarkCompleted(sendInfo, result);
                    else
                        _queue.MarkFailedAndWaitForRetry(sendInfo, result);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void RetryLoop(CancellationToken token)
        {
            while (!token.WaitHandle.WaitOne(Math.Min(_sendRetryIntervalMilliseconds, 5000)))
                _queue.AddFailedMessagesToSendQueue(_sendRetryIntervalMilliseconds);
        }
    }
}
