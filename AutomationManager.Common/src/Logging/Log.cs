using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using AutomationManager.Common.Helpers;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace AutomationManager.Logging
{
    /// <summary>
    /// Named logger over log4net. Unless configured from a log4net file, each AppDomain writes its
    /// own file, named after the program (or the domain) with start time and process id, into
    /// PSLogging.FileUtils.LogPath or else the Automation Manager logs folder.
    /// </summary>
    public class Log
    {
        private static readonly object Sync = new object();
        private static readonly Assembly RepositoryAssembly = typeof(Log).Assembly;
        private static string _logFile;
        private readonly ILog _log;

        public Log() : this("AutomationManager")
        {
        }

        public Log(string name)
        {
            _log = LogManager.GetLogger(RepositoryAssembly, name);
        }

        /// <summary>
        /// The file this AppDomain writes to, or null when configured from a log4net file.
        /// </summary>
        public static string LogFile => _logFile;

        /// <summary>The folder of the default log file.</summary>
        public static string LogFolder => PSLogging.FileUtils.LogPath ?? PathHelper.AutomationManagerProgramDataLogsPath;

        public static void Configure(string configFile)
        {
            lock (Sync)
            {
                var repository = LogManager.GetRepository(RepositoryAssembly);
                if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
                {
                    XmlConfigurator.Configure(repository, new FileInfo(configFile));
                    _logFile = null;
                    return;
                }

                var folder = LogFolder;
                Directory.CreateDirectory(folder);
                var name = AppDomain.CurrentDomain.IsDefaultAppDomain()
                    ? Assembly.GetEntryAssembly()?.GetName().Name ?? "AutomationManager"
                    : AppDomain.CurrentDomain.FriendlyName;
                _logFile = Path.Combine(folder, $"{name}_{DateTime.Now:yyyyMMdd_HHmmss}_{Process.GetCurrentProcess().Id}.log");

                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                var appender = new FileAppender { File = _logFile, AppendToFile = true, Layout = layout, LockingModel = new FileAppender.MinimalLock() };
                appender.ActivateOptions();
                var hierarchy = (Hierarchy)repository;
                hierarchy.Root.RemoveAllAppenders();
                hierarchy.Root.AddAppender(appender);
                hierarchy.Root.Level = Level.Trace;
                hierarchy.Configured = true;
            }
        }

        private ILog Logger
        {
            get
            {
                if (!LogManager.GetRepository(RepositoryAssembly).Configured)
                    Configure(null);
                return _log;
            }
        }

        public void Trace(object message) => Logger.Logger.Log(typeof(Log), Level.Trace, message, null);
        public void Debug(object message) => Logger.Debug(message);
        public void Info(object message) => Logger.Info(message);
        public void Error(object message) => Logger.Error(message);
        public void Error(object message, Exception exception) => Logger.Error(message, exception);
        public void Fatal(object message) => Logger.Fatal(message);
        public void DebugFormat(string format, params object[] args) => Logger.DebugFormat(format, args);
        public void InfoFormat(string format, params object[] args) => Logger.InfoFormat(format, args);
        public void WarnFormat(string format, params object[] args) => Logger.WarnFormat(format, args);
        public void ErrorFormat(string format, params object[] args) => Logger.ErrorFormat(format, args);
        public void FatalFormat(string format, params object[] args) => Logger.FatalFormat(format, args);

        /// <summary>
        /// Logs the entry to and the exit from the calling member.
        /// </summary>
        public IDisposable Block([CallerMemberName] string name = "")
        {
            Debug($"Entering {name}");
            return new BlockEnd(this, name);
        }

        /// <summary>
        /// Removes this AppDomain's log file when nothing was written to it.
        /// </summary>
        public void DeleteEmptyLogFile()
        {
            var file = _logFile;
            if (file != null && File.Exists(file) && new FileInfo(file).Length == 0)
                File.Delete(file);
        }

        private sealed class BlockEnd : IDisposable
        {
            private readonly Log _owner;
            private readonly string _name;

            public BlockEnd(Log owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            public void Dispose() => _owner.Debug($"Leaving {_name}");
        }
    }
}
