using System;

namespace dradaria.agent.framework
{
    public enum AgentStatus
    {
        Running,
        Uninstalling
    }

    /// <summary>
    /// The agent's life-cycle state, set by the agent and read by long-running tasks.
    /// </summary>
    public class StatusMachine
    {
        public static readonly StatusMachine Instance = new StatusMachine();

        public AgentStatus Status { get; set; }
    }
}

namespace dradaria.agent.framework.logging
{
    /// <summary>
    /// Holds the namespace the modules import; the agent's loggers are in dradaria.agent.framework.
    /// </summary>
    internal static class LoggingNamespace
    {
    }
}
