namespace AutomationManager.Common.Models
{
    /// <summary>
    /// Contents of upgrade.config in the Automation Manager data folder, read and written with
    /// XmlSerializer.
    /// </summary>
    public class UpdateCheckInfo
    {
        /// <summary>
        /// The engine version last deployed or upgraded to, for example "1.0.0.0".
        /// </summary>
        public string LastAmVersion { get; set; }
    }
}
