/*
 * Abstract base for downloaders. It keeps the logger passed in, makes subclasses implement
 * DownloadFile, and supplies a TestUrl that accepts every DownloadInfo unless a subclass overrides
 * it.
 */
using TelriLin.Contracts.Logging;
using FileCacheServiceAgent.Update.Objects;

namespace FileCacheServiceAgent.Update.Downloaders
{
    public abstract class BaseDownloader
    {
        protected readonly IMspLog _log;
        
        protected BaseDownloader(IMspLog logger)
        {
            _log = logger;
        }

        public abstract bool DownloadFile(ref DownloadInfo di, string downloadFileName);
        public virtual bool TestUrl(DownloadInfo di)
        {
            return true;
        }
    }
}
