using System;

namespace AutomationManager.Common.Models
{
    /// <summary>
    /// The TelriLin version type under the name the Automation Manager code uses.
    /// </summary>
    [Serializable]
    public class NormalizedVersion : TelriLin.Contracts.Common.NormalizedVersion
    {
        public NormalizedVersion(Version version) : base(version) { }

        public NormalizedVersion(string version) : base(version) { }
    }
}
