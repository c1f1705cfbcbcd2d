using System.Collections.Generic;

namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Interface for Perun client. This client will be used to send data to Perun anlytic engine.
    /// </summary>
    public interface IPerunClient
    {
        /// <summary>
        /// Sends patch metadata to Perun.
        /// </summary>
        /// <param name="data">Collection of <see cref="PerunPatchMetadata"/>.</param>
        /// <param name="agentId">String with agent's identifier.</param>
        /// <param name="agentProfile">String with agent profile.</param>
        /// <param name="agentRegion">String with agent region.</param>
        /// <param name="agentVersion">String with agent version.</param>
        /// <param name="hostApplication">Host application name.</param>
        void SendPatchMetadata(IEnumerable<PerunPatchMetadata> data, string agentId, string agentProfile, string agentRegion, string agentVersion, string hostApplication);
    }
}
