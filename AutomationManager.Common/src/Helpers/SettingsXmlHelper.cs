using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AutomationManager.Common.Helpers
{
    /// <summary>
    /// The assembly lists of a Settings.xml:
    /// &lt;Settings&gt;&lt;InternalAssemblies&gt;&lt;Assembly&gt;x.dll&lt;/Assembly&gt;...&lt;/InternalAssemblies&gt;
    /// &lt;ThirdPartyAssemblies&gt;...&lt;/ThirdPartyAssemblies&gt;&lt;/Settings&gt;.
    /// Internal assemblies must carry one of the vendor's signatures.
    /// </summary>
    [XmlRoot("Settings")]
    public class ConfigurationSettings
    {
        [XmlArray("InternalAssemblies"), XmlArrayItem("Assembly")]
        public List<string> InternalAssemlies { get; set; } = new List<string>();

        [XmlArray("ThirdPartyAssemblies"), XmlArrayItem("Assembly")]
        public List<string> ThirdPartyAssemblies { get; set; } = new List<string>();
    }

    public static class SettingsXmlHelper
    {
        /// <summary>
        /// Throws when the file is missing or malformed.
        /// </summary>
        public static ConfigurationSettings GetConfigurationSettings(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (ConfigurationSettings)new XmlSerializer(typeof(ConfigurationSettings)).Deserialize(stream);
            }
        }
    }
}
