using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileCacheServiceAgent.Administration;
using FileCacheServiceAgent.SharedComponents;
using FileCacheServiceAgent.Update.Downloaders;
using FileCacheServiceAgent.Update.Objects;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;

namespace FileCacheServiceAgent.Update
{
    /// <summary>
    /// Takes the submissions of the update service, downloads them into the cache folder
    /// (cacheLocation\uuid\file) with the downloader that DownloaderFactory picks, keeps the cache
    /// index CacheMetaData.xml and answers what the update service asks about cached files.
    /// </summary>
    public class UpdateManager : IUpdateObserver
    {
        public const int MAX_DOWNLOAD_ATTEMPTS = 3;
        public static TimeSpan RESET_DOWNLOAD_ATTEMPTS_PERIOD = TimeSpan.FromDays(1);
        private const string FullClassName = "FileCacheServiceAgent.Update.UpdateManager";
        private const int DownloadWorkers = 2;

        private static UpdateManager _instance;
        private readonly IMspLog _log = new MspLogT<MspLogTypeFileCacheServiceAgent>();
        private readonly FileIoUtility _fileIo;
        private readonly object _lock = new object();
        private readonly List<Thread> _threads = new List<Thread>();
        private CancellationTokenSource _cancel;
        private BlockingCollection<DownloadInfo> _downloadQueue;
        private CacheMetaData _cacheMetaData;
        private string _cacheLocation;
        private Dictionary<string, UploadInfo> _availableUpdates = new Dictionary<string, UploadInfo>();
        private readonly Dictionary<string, DownloadInfo> _pending = new Dictionary<string, DownloadInfo>();
        private readonly Dictionary<string, DownloadInfo> _failed = new Dictionary<string, DownloadInfo>();
        private volatile bool _disableCachingInProgress;
        private readonly HashSet<string> _changeChecks = new HashSet<string>();

        public static UpdateManager Instance() => _instance ?? (_instance = new UpdateManager());

        private UpdateManager()
        {
            _fileIo = new FileIoUtility(_log);
        }

        public BlockingCollection<SubmissionInfo> SubmissionQueue { get; } = new BlockingCollection<SubmissionInfo>();

        /// <summary>
        /// Loads the cache index of the configured cache location and starts the submission
        /// consumer and the download workers; pending and failed records are downloaded again.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_cancel != null)
                    return;
                _cacheLocation = AdministrationManager.Instance().Configuration.CacheLocation;
                _log.Info($"{FullClassName}.Start => cache location {_cacheLocation}");
                Directory.CreateDirectory(_cacheLocation);
                CacheMetaData.RepairCacheMetaData(_cacheLocation, true, _log, out _);
                var allUpdates = new ThreadSafeSlimHashSet<string>();
                var pending = new List<DownloadInfo>();
                _availableUpdates = new Dictionary<string, UploadInfo>();
                bool patchItFailed = false;
                _cacheMetaData = new CacheMetaData(_log, _cacheLocation, ref allUpdates, ref pending, ref _availableUpdates, ref patchItFailed);
                _pending.Clear();
                _failed.Clear();
                _downloadQueue = new BlockingCollection<DownloadInfo>();
                foreach (DownloadInfo di in pending)
                {
                    _pending[di.UUID] = di;
                    _downloadQueue.Add(di);
                }
                _cancel = new CancellationTokenSource();
                var token = _cancel.Token;
                _threads.Add(new Thread(() => ConsumeSubmissions(token)) { IsBackground = true, Name = "Submissions" });
                for (int i = 0; i < DownloadWorkers; i++)
                    _threads.Add(new Thread(() => DownloadWorker(token)) { IsBackground = true, Name = "Download" + i });
                _threads.ForEach(t => t.Start());
            }
        }

        /// <summary>
        /// Stops taking submissions and downloads; a running download is waited for up to a minute.
        /// </summary>
        public void Stop()
        {
            List<Thread> threads;
            lock (_lock)
            {
                if (_cancel == null)
                    return;
                _cancel.Cancel();
                _cancel = null;
                threads = new List<Thread>(_threads);
                _threads.Clear();
            }
            threads.ForEach(t => t.Join(TimeSpan.FromMinutes(1)));
            _log.Info($"{FullClassName}.Stop => caching stopped");
        }

        public void DisableCachingAsync()
        {
            _disableCachingInProgress = true;
            Task.Run(() =>
            {
                try { Stop(); }
                finally { _disableCachingInProgress = false; }
            });
        }

        public bool IsDisableCachingInProgress() => _disableCachingInProgress;

        /// <summary>
        /// Starts caching again with the cache index read afresh.
        /// </summary>
        public void EnableCaching()
        {
            Stop();
            Start();
        }

        private void ConsumeSubmissions(CancellationToken token)
        {
            try
            {
                foreach (SubmissionInfo submission in SubmissionQueue.GetConsumingEnumerable(token))
                    Submit(submission);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Submit(SubmissionInfo s)
        {
            _log.Info($"{FullClassName}.Submit => uuid {s.UUID}, url {s.URL}, recache {s.Recache}, from {s.ClientIP ?? "local"}");
            lock (_lock)
            {
                if (_availableUpdates.TryGetValue(s.UUID, out UploadInfo cached) && !s.Recache)
                    CheckForChange(s, cached);
                if (_pending.ContainsKey(s.UUID) || (cached != null && !s.Recache))
                    return;
                _failed.Remove(s.UUID);
                _availableUpdates.Remove(s.UUID);
                _cacheMetaData.Remove(s.UUID);
                string size = string.IsNullOrEmpty(s.SizeNeededInBytes) ? "0" : s.SizeNeededInBytes;
                _cacheMetaData.Add(s.UUID, s.URL, s.Filename, s.Name, size, s.KBs, s.Version, s.Architecture, s.Language, "0");
                var di = new DownloadInfo(s.UUID, s.URL, size, s.KBs);
                _pending[s.UUID] = di;
                _downloadQueue.Add(di);
            }
        }

        /// <summary>
        /// Submits the update again with recache when the file at its URL changed after it was
        /// cached; the check runs in the background, one at a time per update.
        /// </summary>
        private void CheckForChange(SubmissionInfo s, UploadInfo cached)
        {
            if (!_changeChecks.Add(s.UUID))
                return;
            var update = new Objects.Update { Url = cached.URL, CachedDateTime = cached.CachedDateTime };
            Task.Run(() =>
            {
                try
                {
                    if (Utility.Instance.FileHasChangedSinceLastDownload(update, _log))
                        SubmissionQueue.Add(new SubmissionInfo(s.UUID, s.URL, s.Filename, s.Name, s.SizeNeededInBytes, s.KBs, s.Version, s.Architecture, s.Language, true, s.IsPatchFile));
                }
                finally
                {
                    lock (_lock)
                        _changeChecks.Remove(s.UUID);
                }
            });
        }

        private void DownloadWorker(CancellationToken token)
        {
            try
            {
                while (true)
                    Download(_downloadQueue.Take(token));
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void Download(DownloadInfo di)
        {
            string fileName = _cacheMetaData.GetUpdateByURL(di.URL)?.Filename;
            if (string.IsNullOrEmpty(fileName))
                fileName = Path.GetFileName(new Uri(di.URL).LocalPath);
            if (string.IsNullOrEmpty(fileName))
                fileName = "file";
            string target = Path.Combine(_cacheLocation, di.UUID, fileName);
            bool success = false;
            try
            {
                BaseDownloader downloader = DownloaderFactory.GetDownloader(_log);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                success = downloader != null && downloader.DownloadFile(ref di, target) && Utility.Instance.VerifyFileIntegrity(di, target, _log);
            }
            catch (Exception e)
            {
                _log.Error($"{FullClassName}.Download => {di.UUID} from {di.URL} failed", e);
            }
            lock (_lock)
            {
                _pending.Remove(di.UUID);
                if (success)
                {
                    var ui = new UploadInfo();
                    if (_cacheMetaData.UpdateDownloadSuccess(di.UUID, target, new FileInfo(target).Length.ToString(), _fileIo.ComputeFileHashSha1(target), ref ui))
                        _availableUpdates[di.UUID] = ui;
                }
                else
                {
                    _log.Error($"{FullClassName}.Download => could not cache {di.UUID} from {di.URL}");
                    _cacheMetaData.UpdateDownloadFailed(di.UUID, "Failed");
                    di.DownloadAttempt++;
                    _failed[di.UUID] = di;
                }
            }
            if (success)
                TrimCache(AdministrationManager.Instance().Configuration.CacheSizeInMBs * 1024 * 1024, out _, out _);
        }

        /// <summary>
        /// Queues the failed downloads again; with onlyBelowMaxAttempts those that failed
        /// MAX_DOWNLOAD_ATTEMPTS times stay failed.
        /// </summary>
        public void QueueFailedDownloads(bool onlyBelowMaxAttempts = false)
        {
            lock (_lock)
            {
                if (_downloadQueue == null)
                    return;
                foreach (DownloadInfo di in _failed.Values.Where(f => !onlyBelowMaxAttempts || f.DownloadAttempt < MAX_DOWNLOAD_ATTEMPTS).ToList())
                {
                    _failed.Remove(di.UUID);
                    _pending[di.UUID] = di;
                    _downloadQueue.Add(di);
                }
            }
        }

        /// <summary>
        /// Submits the file of each shared component whose details the SIS server gives.
        /// </summary>
        public void QueueSharedComponents(string sisUrl)
        {
            // SharedComponentClient keeps the details files there.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelriLin", "FileCacheServiceAgent"));
            foreach (CachedSharedComponent component in Identifiers.Components)
            {
                ComponentDetails details = new SharedComponentClient(_log, sisUrl, component.DetailsUrl).GetComponentDetails();
                if (details == null)
                    continue;
                bool recache;
                lock (_lock)
                    recache = _availableUpdates.TryGetValue(component.GUID, out UploadInfo cached) && cached.Version != details.Version;
                SubmissionQueue.Add(new SubmissionInfo(component.GUID, details.DownloadURL, Path.GetFileName(new Uri(details.DownloadURL).LocalPath),
                    component.Name, details.SizeInBytes, string.Empty, details.Version, string.Empty, string.Empty, recache, false));
            }
        }

        /// <summary>
        /// Deletes the oldest cached files until the cache holds no more than maxBytes.
        /// </summary>
        public void TrimCache(ulong maxBytes, out int deletedFiles, out ulong deletedBytes)
        {
            deletedFiles = 0;
            deletedBytes = 0;
            lock (_lock)
            {
                GetCounts(out _, out _, out ulong used);
                foreach (UploadInfo ui in _availableUpdates.Values.OrderBy(u => u, new UploadInfoComparer()).ToList())
                {
                    if (used <= maxBytes)
                        break;
                    ulong size = (ulong)new FileInfo(ui.CachedLocation).Length;
                    Directory.Delete(Path.GetDirectoryName(ui.CachedLocation), true);
                    _cacheMetaData.Remove(ui.UUID);
                    _availableUpdates.Remove(ui.UUID);
                    used -= size;
                    deletedBytes += size;
                    deletedFiles++;
                }
            }
        }

        public void GetCounts(out ulong totalFiles, out ulong failedFiles, out ulong usedBytes)
        {
            lock (_lock)
            {
                totalFiles = (ulong)_availableUpdates.Count;
                failedFiles = (ulong)_failed.Count;
                usedBytes = (ulong)_availableUpdates.Values.Where(u => File.Exists(u.CachedLocation)).Sum(u => new FileInfo(u.CachedLocation).Length);
            }
        }

        #region IUpdateObserver

        public List<string> ListAllUpdates()
        {
            lock (_lock)
                return _availableUpdates.Keys.ToList();
        }

        public Dictionary<string, string> UploadInfo(string uuid)
        {
            lock (_lock)
            {
                if (_availableUpdates.TryGetValue(uuid, out UploadInfo ui))
                    return ToDictionary(ui);
                if (_failed.TryGetValue(uuid, out DownloadInfo di) || _pending.TryGetValue(uuid, out di))
                    return ToDictionary(di);
                return new Dictionary<string, string>();
            }
        }

        public Dictionary<string, string> UploadInfoByURL(string URL)
        {
            lock (_lock)
            {
                UploadInfo ui = _availableUpdates.Values.FirstOrDefault(u => string.Equals(u.URL, URL, StringComparison.OrdinalIgnoreCase));
                if (ui != null)
                    return ToDictionary(ui);
                DownloadInfo di = _failed.Values.Concat(_pending.Values).FirstOrDefault(d => string.Equals(d.URL, URL, StringComparison.OrdinalIgnoreCase));
                return di != null ? ToDictionary(di) : new Dictionary<string, string>();
            }
        }

        private static Dictionary<string, string> ToDictionary(UploadInfo ui)
        {
            return new Dictionary<string, string>
            {
                { "uuid", ui.UUID },
                { "url", ui.URL },
                { "name", ui.Name },
                { "filename", ui.BinaryName },
                { "kbs", ui.KBs },
                { "version", ui.Version },
                { "architecture", ui.Architecture },
                { "language", ui.Language },
                { "cachedDateTime", ui.CachedDateTime },
                { "cachedLocation", ui.CachedLocation },
                { "sizeinbytes", ui.SizeInBytes },
                { "checksum", ui.Checksum },
                { "downloadAttempts", ui.DownloadAttempts.ToString() },
                { "isupdatepresent", "true" },
                { "downloadFailed", "false" },
            };
        }

        private Dictionary<string, string> ToDictionary(DownloadInfo di)
        {
            return new Dictionary<string, string>
            {
                { "uuid", di.UUID },
                { "url", di.URL },
                { "kbs", di.KBs },
                { "downloadAttempts", di.DownloadAttempt.ToString() },
                { "isupdatepresent", "false" },
                { "downloadFailed", _failed.ContainsKey(di.UUID) ? "true" : "false" },
            };
        }

        #endregion
    }
}
