using System;
using System.Collections.Generic;
namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Patch metadata request model sent to Perun.
    /// </summary>
    [Serializable]
    public class PerunMetadataRequest
    {
        /// <summary>
        /// Stores information about agent.
        /// </summary>
        public Agent Agent { get; set; }
        /// <summary>
        /// Collection of all update metadata that is to be sent in anayltics.
        /// </summary>
        public IList<PerunPatchMetadata> Patches { get; set; }
        /// <summary>
        /// Collection of all products that updates applies to.
        /// </summary>
        public IList<PerunProductMetadata> Products { get; set; }
        /// <summary>
        /// Collection of classification data.
        /// </summary>
        public IList<PerunClassificationMetadata> Classifications { get; set; }
    }
}
