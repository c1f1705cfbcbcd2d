/*
 * Temporary AWS credential values from the metadata JSON, copied as they are onto the loaded
 * configuration.
 */
namespace TelriLin.Perun.PerunConfiguration
{
    public class PerunMetadataCredentialsSection
    {
        public string SessionToken { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string Expiration { get; set; }
    }
}
