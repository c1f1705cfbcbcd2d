using System;
using System.Configuration;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using TelriLin.Contracts.Logging;

namespace TelriLin.Logging
{
    /// <summary>
    /// IMspLog over log4net. The program's app.config log4net section sets it up when there is
    /// one; otherwise Info and above go to standard error and to TelriLin\Logs\{process}.log in
    /// the temp folder.
    /// </summary>
    public class MspLog : IMspLog
    {
        private static readonly object ConfigureLock = new object();
        private static bool _configured;

        private readonly ILog _log;

        public MspLog(string name)
        {
            Configure();
            _log = LogManager.GetLogger(typeof(MspLog).Assembly, name);
        }

        public bool IsDebugEnabled => _log.IsDebugEnabled;
        public bool IsInfoEnabled => _log.IsInfoEnabled;

        public void Trace(object message) => _log.Logger.Log(typeof(MspLog), Level.Trace, message, null);
        public void TraceFormat(string format, params object[] args) => Trace(string.Format(format, args));
        public void Debug(object message) => _log.Debug(message);
        public void Debug(object message, Exception exception) => _log.Debug(message, exception);
        public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);
        public void Info(object message) => _log.Info(message);
        public void Info(object message, Exception exception) => _log.Info(message, exception);
        public void InfoFormat(string format, params object[] args) => _log.InfoFormat(format, args);
        public void Warn(object message) => _log.Warn(message);
        public void Warn(object message, Exception exception) => _log.Warn(message, exception);
        public void WarnFormat(string format, params object[] args) => _log.WarnFormat(format, args);
        public void Error(object message) => _log.Error(message);
        public void Error(object message, Exception exception) => _log.Error(message, exception);
        public void ErrorFormat(string format, params object[] args) => _log.ErrorFormat(format, args);

        private static void Configure()
        {
            lock (ConfigureLock)
            {
                if (_configured)
                    return;
                _configured = true;

                var repository = LogManager.GetRepository(typeof(MspLog).Assembly);
                if (ConfigurationManager.GetSection("log4net") != null)
                {
                    XmlConfigurator.Configure(repository);
                    return;
                }

                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                var console = new ConsoleAppender { Layout = layout, Target = ConsoleAppender.ConsoleError };
                console.ActivateOptions();
                var file = new FileAppender
                {
                    Layout = layout,
                    AppendToFile = true,
                    File = Path.Combine(Path.GetTempPath(), "TelriLin", "Logs", AppDomain.CurrentDomain.FriendlyName + ".log"),
                    LockingModel = new FileAppender.MinimalLock()
                };
                file.ActivateOptions();
                BasicConfigurator.Configure(repository, console, file);
                ((Hierarchy)repository).Root.Level = Level.Info;
            }
        }
    }
}
