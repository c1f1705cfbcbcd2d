using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Model for single patch information.
    /// </summary>
    [Serializable]
    public class PerunPatchMetadata
    {
        /// <summary>
        /// Unique update identifier.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Update title.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Update KB number.
        /// </summary>
        public string Kb { get; set; }
        /// <summary>
        /// Link to update description page/article.
        /// </summary>
        public string InfoUrl { get; set; }
        /// <summary>
        /// Classification object containing update class and superclass.
        /// </summary>
        [JsonIgnore]
        public PerunClassificationMetadata ClassificationMetadata { get; set; }
        /// <summary>
        /// Update classification (class).
        /// </summary>
        public string Classification { get; set; }
        /// <summary>
        /// Update severity.
        /// </summary>
        public string Severity { get; set; }
        /// <summary>
        /// Flag indicating if update is uninstallable.
        /// </summary>
        public bool IsUninstallable { get; set; }
        /// <summary>
        /// Additional notes about uninstallation behavior.
        /// </summary>
        public string UninstallationNotes { get; set; }
        /// <summary>
        /// Flag indicating if update is superseded by another one.
        /// </summary>
        public bool Superseded { get; set; }
        /// <summary>
        /// Specifies if computer system will be restarted after installing the update.
        /// </summary>
        public string RestartBehavior { get; set; }
        /// <summary>
        /// A collection of metadata for all products affected (tree of products).
        /// </summary>
        [JsonIgnore]
        public IEnumerable<PerunProductMetadata> ProductsMetadata { get; set; }
        /// <summary>
        /// Update affected products titles.
        /// </summary>
        public List<string> Products { get; set; }
        /// <summary>
        /// Update publish date.
        /// </summary>
        public DateTime PublishedDate { get; set; }
        /// <summary>
        /// Flag indicating if when update is installed, the user should be immediately notified, and have the chance to stop installation.
        /// </summary>
        public bool MayRequestUserInput { get; set; }
        /// <summary>
        /// Flag indicating if the update must be installed alone.
        /// </summary>
        public bool MustBeInstalledExclusively { get; set; }
        /// <summary>
        /// Collection of updates that are superseded by this one.
        /// </summary>
        public List<string> SupersededUpdateIds { get; set; }
        /// <summary>
        /// Update security bulletin identifier.
        /// </summary>
        public string SecurityBulletinId { get; set; }
        /// <summary>
        /// Description of the update.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Update revision.
        /// </summary>
        public string Revision { get; set; }
        /// <summary>
        /// Update uninstallation behavior
        /// </summary>
        public string UninstallationBehavior { get; set; }
        /// <summary>
        /// Update EULA
        /// </summary>
        public string Eula { get; set; }
        /// <summary>
        /// Hash over certain fields, used to determine if update was changed since it was last sent.
        /// </summary>
        public string ContentHash { get; set; }
    }
}
