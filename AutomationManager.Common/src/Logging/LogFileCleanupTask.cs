using System;
using System.IO;
using System.Linq;

namespace AutomationManager.Logging
{
    /// <summary>
    /// Removes log files of the log folder that are empty or older than the retention period,
    /// except the one this AppDomain writes to; what it removes is recorded in the given log.
    /// </summary>
    public class LogFileCleanupTask
    {
        private static readonly TimeSpan Retention = TimeSpan.FromDays(14);
        private readonly Log _recorder;
        private readonly string _folder;

        private LogFileCleanupTask(Log recorder, string folder)
        {
            _recorder = recorder;
            _folder = folder;
        }

        public static LogFileCleanupTask CreateWithAmLogRecorder(Log log)
        {
            // Touching the logger first makes it pick its file, which must survive the cleanup.
            log.Trace("Log file cleanup");
            return new LogFileCleanupTask(log, Log.LogFile != null ? Path.GetDirectoryName(Log.LogFile) : Log.LogFolder);
        }

        public void CleanUp()
        {
            if (!Directory.Exists(_folder))
                return;

            var oldest = DateTime.Now - Retention;
            foreach (var file in new DirectoryInfo(_folder).GetFiles("*.log").Where(f => f.FullName != Log.LogFile && (f.Length == 0 || f.LastWriteTime < oldest)))
            {
                file.Delete();
                _recorder.DebugFormat("Removed log file {0}", file.Name);
            }
        }
    }
}
