using System;
namespace TelriLin.Perun.PerunClient.Model
{
    /// <summary>
    /// Model for classification object containing information about class and superclass.
    /// </summary>
    [Serializable]
    public class PerunClassificationMetadata
    {
        /// <summary>
        /// Classification identifier.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Classification title. This is the class of update.
        /// </summary>
        public string Title { get; set; }
    }
}
