namespace TelriLin.Contracts.Logging
{
    /// <summary>
    /// Logging category marker for the File Cache Service Agent diagnostic tool.
    /// </summary>
    public class MspLogTypeFileCacheServiceAgentDiagnosticTool : MspLogTypeBase
    {
        public MspLogTypeFileCacheServiceAgentDiagnosticTool() { }
    }
}
