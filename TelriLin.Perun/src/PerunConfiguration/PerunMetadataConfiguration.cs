/*
 * Shape of the JSON inside the metadata zip, split into a configuration section and a credentials
 * section.
 */
namespace TelriLin.Perun.PerunConfiguration
{
    public class PerunMetadataConfiguration
    {
        public PerunMetadataConfigurationSection Configuration { get; set; }
        public PerunMetadataCredentialsSection Credentials { get; set; }
    }
}
