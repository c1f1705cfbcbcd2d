using System;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// What one target of a remote execution task ended with: a code (0 success) and a message.
    /// </summary>
    [Serializable]
    public class T_ActivityResult
    {
        public string Target { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The result of a remote execution task, sent back to the server: one activity per target.
    /// </summary>
    [Serializable]
    public class T_RemoteExecutionTaskResult
    {
        public string TaskId { get; set; }
        public T_ActivityResult[] Activities { get; set; }
    }
}
