using System;
using System.Globalization;
using log4net;
using log4net.Core;

namespace dradaria.agent.framework
{
    /// <summary>
    /// IAgentLog over a log4net logger. Trace goes out at log4net's TRACE level. The optional
    /// module name and task id are put in front of every message.
    /// </summary>
    public class AgentLog : IAgentLog
    {
        private readonly ILog _log;
        private readonly string _prefix;

        public AgentLog(ILog log)
            : this(log, null, null)
        {
        }

        public AgentLog(ILog log, string moduleName, string taskId)
        {
            _log = log;
            _prefix = (string.IsNullOrEmpty(moduleName) ? "" : "[" + moduleName + "] ")
                + (string.IsNullOrEmpty(taskId) ? "" : "[Task " + taskId + "] ");
        }

        public bool IsDebugEnabled { get { return _log.IsDebugEnabled; } }
        public bool IsInfoEnabled { get { return _log.IsInfoEnabled; } }
        public bool IsWarnEnabled { get { return _log.IsWarnEnabled; } }
        public bool IsErrorEnabled { get { return _log.IsErrorEnabled; } }

        private object Text(object message)
        {
            return _prefix.Length == 0 ? message : _prefix + message;
        }

        private string Format(string format, object[] args)
        {
            // Callers also pass ready text (with braces) and no arguments.
            return _prefix + (args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
        }

        public void Trace(object message)
        {
            _log.Logger.Log(typeof(AgentLog), Level.Trace, Text(message), null);
        }

        public void TraceFormat(string format, params object[] args)
        {
            if (_log.Logger.IsEnabledFor(Level.Trace))
                _log.Logger.Log(typeof(AgentLog), Level.Trace, Format(format, args), null);
        }

        public void Debug(object message) { _log.Debug(Text(message)); }
        public void Debug(object message, Exception exception) { _log.Debug(Text(message), exception); }
        public void DebugFormat(string format, params object[] args) { if (IsDebugEnabled) _log.Debug(Format(format, args)); }
        public void Info(object message) { _log.Info(Text(message)); }
        public void Info(object message, Exception exception) { _log.Info(Text(message), exception); }
        public void InfoFormat(string format, params object[] args) { if (IsInfoEnabled) _log.Info(Format(format, args)); }
        public void Warn(object message) { _log.Warn(Text(message)); }
        public void Warn(object message, Exception exception) { _log.Warn(Text(message), exception); }
        public void WarnFormat(string format, params object[] args) { if (IsWarnEnabled) _log.Warn(Format(format, args)); }
        public void Error(object message) { _log.Error(Text(message)); }
        public void Error(object message, Exception exception) { _log.Error(Text(message), exception); }
        public void ErrorFormat(string format, params object[] args) { if (IsErrorEnabled) _log.Error(Format(format, args)); }
    }
}
