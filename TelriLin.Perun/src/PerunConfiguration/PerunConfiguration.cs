/*
 * Holds the settings read from the XML config file; its queue, topic, region and temporary AWS
 * credential values are later overwritten from downloaded metadata before a connector is built.
 */
namespace TelriLin.Perun.PerunConfiguration
{
    public class PerunConfiguration
    {
        public string PerunMetadataUrl { get; set; }
        public int MaxAgeOfPerunMetadataInMinutes { get; set; }
        public PerunSendMethod PreferredSendMethod { get; set; }
        public string SqsQueueName { get; set; }
        public string SnsTopicArn { get; set; }
        public string AWSRegion { get; set; }
        public string SessionToken { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string Expiration { get; set; }
    }
}
