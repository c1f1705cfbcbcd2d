using System;
using TelriLin.Contracts.Logging;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's logger as the modules see it: the TelriLin logger with the level checks the
    /// modules also make.
    /// </summary>
    public interface IAgentLog : IMspLog
    {
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
    }
}
