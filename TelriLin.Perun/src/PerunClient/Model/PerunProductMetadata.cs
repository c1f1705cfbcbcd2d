using Newtonsoft.Json;
using System;
namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Base class used to represent single product metadata.
    /// </summary>
    [Serializable]
    public class PerunProductMetadata
    {
        /// <summary>
        /// Unique product identifier.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Product title.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Parent product object, null if at the top of the hierarchy.
        /// </summary>
        [JsonIgnore]
        public PerunProductMetadata Parent { get; set; }
        /// <summary>
        /// Parent product identifier.
        /// </summary>
        public string ParentId { get; set; }
    }
}
