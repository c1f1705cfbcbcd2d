using System;

namespace TelriLin.Contracts.Logging
{
    /// <summary>
    /// Logger used across the TelriLin components.
    /// </summary>
    public interface IMspLog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }

        void Trace(object message);
        void TraceFormat(string format, params object[] args);
        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);
        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);
        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }
}
