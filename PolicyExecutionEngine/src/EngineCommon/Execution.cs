using System;

namespace AutomationManager.Engine.Common.Execution
{
    /// <summary>
    /// One request to run a policy. The policy comes from PayloadXml, else from the data provider
    /// by PolicyId.
    /// </summary>
    [Serializable]
    public class AutomationPolicyParameters
    {
        public Guid PolicyId { get; set; }
        public Guid PolicyInstanceId { get; set; }
        public string Parameters { get; set; }
        public string PayloadXml { get; set; }
        public long PayloadLength { get; set; }
        public string PayloadDigest { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public bool IsRedirected { get; set; }
        public bool RunAsLoggedOnUser { get; set; }
        public Credential Credential { get; set; }
    }

    [Serializable]
    public class Credential
    {
        public string User { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
