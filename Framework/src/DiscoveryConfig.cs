using System;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The agent's discovery settings: PatchSyn is set when the server asks for the patch data to
    /// be sent again, and the patch monitor clears it once it runs.
    /// </summary>
    public class DiscoveryConfig
    {
        public static readonly DiscoveryConfig Instance = new DiscoveryConfig();

        public bool PatchSyn { get; set; }

        public void TurnoffPatchSynFlags()
        {
            PatchSyn = false;
        }
    }
}
