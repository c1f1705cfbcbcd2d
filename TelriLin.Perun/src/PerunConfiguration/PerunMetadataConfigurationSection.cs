/*
 * Queue, topic and region part of the metadata JSON; the loader copies all but Threshold.
 */
namespace TelriLin.Perun.PerunConfiguration
{
    public class PerunMetadataConfigurationSection
    {
        public int Threshold { get; set; }
        public string SqsQueueName { get; set; }
        public string SnsTopicArn { get; set; }
        public string AWSRegion { get; set; }
    }
}
