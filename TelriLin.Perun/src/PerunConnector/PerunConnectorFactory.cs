/*
 * Loads the configuration and picks which AWS connector to build from it, falling back to SQS
 * unless SNS is preferred and a topic ARN is set.
 */
using TelriLin.Contracts.Logging;
using TelriLin.Perun.PerunConfiguration;

namespace TelriLin.Perun.PerunConnector
{
    
    // ReSharper disable once InconsistentNaming
    public class PerunConnectorFactory
    {
        private static readonly string ClassName = "PerunConnectorFactory";
        public static IPerunConnector CreateConnector(IMspLogT<MspLogTypePerun> logger, IPerunConfigurationLoader perunConfigurationLoader)
        {
            var conf = perunConfigurationLoader.LoadConfiguration();
            logger.Debug(
                $"{ClassName}.CreateConnector => Preferred send method = {conf.PreferredSendMethod}, " +
                $"SQS Queue = {conf.SqsQueueName}, SNS Topic ARN = {conf.SnsTopicArn}");

            // Uses the resolved method rather than PreferredSendMethod directly, so SNS preferred
            // with a blank topic ARN still yields an SQS connector.
            if (GetPerunSendMethod(conf) == PerunSendMethod.SNS)
            {
                logger.Debug(ClassName + ".CreateConnector => Creating SNS connector");
                return new SnsPerunConnector(logger, conf);
            }

            logger.Debug(ClassName + ".CreateConnector => Creating SQS connector");
            return new SqsPerunConnector(logger, conf);
        }

        /// <summary>
        /// Returns the destination matching the resolved method; for example, preferred SNS with an
        /// empty ARN returns SqsQueueName.
        /// </summary>
        public static string GetQueueName(PerunConfiguration.PerunConfiguration perunConfiguration)
        {
            var method = GetPerunSendMethod(perunConfiguration);
            return method == PerunSendMethod.SQS ? perunConfiguration.SqsQueueName : perunConfiguration.SnsTopicArn;
        }

        private static PerunSendMethod GetPerunSendMethod(PerunConfiguration.PerunConfiguration perunConfiguration)
        {
            // SNS wins only when both conditions hold; any other preference value maps to SQS.
            if (perunConfiguration.PreferredSendMethod != PerunSendMethod.SNS || string.IsNullOrWhiteSpace(perunConfiguration.SnsTopicArn)) 
                return PerunSendMethod.SQS;

            return PerunSendMethod.SNS;
        }
    }
}
