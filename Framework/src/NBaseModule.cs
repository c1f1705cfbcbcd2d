using System;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Base of the agent's task modules. The agent creates the module's public class and calls
    /// Execute once per scheduled run of a task.
    /// </summary>
    public abstract class NBaseModule
    {
        /// <summary>
        /// File name of the module's assembly, set by the module.
        /// </summary>
        protected string moduleName;

        protected readonly IAgentLog Logger;

        protected NBaseModule()
        {
            Logger = new AgentLog(log4net.LogManager.GetLogger(GetType()));
        }

        public abstract DTOResponse Execute(DTORequest request);
    }
}
