/*
 * Publishes messages to an SNS topic using session credentials and the region from the
 * configuration. The client is created once in the constructor and reused for every publish until
 * Dispose releases it, after which sending is no longer possible.
 */
using System;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.SimpleNotificationService;
using Amazon.SimpleNotificationService.Model;
using TelriLin.Contracts.Logging;
using TelriLin.Perun.PerunConfiguration;

namespace TelriLin.Perun.PerunConnector
{
    public class SnsPerunConnector : IPerunConnector
    {
        private readonly IMspLogT<MspLogTypePerun> _logger;
        private readonly PerunConfiguration.PerunConfiguration _perunConfiguration;
        private readonly string ClassName = "SnsPerunConnector";
        /// <summary>
        /// Set by InitializeClient and cleared by Dispose; SendPatchMetadataMessage assumes it is
        /// not null.
        /// </summary>
        private AmazonSimpleNotificationServiceClient _client;

        public SnsPerunConnector(IMspLogT<MspLogTypePerun> logger, PerunConfiguration.PerunConfiguration perunConfiguration)
        {
            _logger = logger;
            _perunConfiguration = perunConfiguration;
            InitializeClient();
        }

        public void Dispose()
        {
            // Null-conditional, so a second Dispose call does nothing.
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// Publishes msg to the configured topic with a contentType attribute of application/json
        /// and returns the HTTP status of the response; exceptions from Publish propagate without
        /// being logged here.
        /// </summary>
        public HttpStatusCode SendPatchMetadataMessage(string msg)
        {
            var request = new PublishRequest
            {
                Message = msg,
                TopicArn = _perunConfiguration.SnsTopicArn
            };
            request.MessageAttributes.Add("contentType", new MessageAttributeValue {DataType = "String", StringValue = "application/json"});

            _logger.Debug(ClassName + ".SendPatchMetadataMessage => send message to AWS");
            if (_logger.IsDebugEnabled)
                _logger.Debug(ClassName + ".SendPatchMetadataMessage => message: " + msg);

            var response = _client.Publish(request);
            
            _logger.Debug(ClassName + ".SendPatchMetadataMessage => sending message to AWS was successful");
            return response.HttpStatusCode;
        }


        /// <summary>
        /// Initialize AWS client
        /// </summary>
        private void InitializeClient()
        {
            try
            {
                // Temporary credentials pair the session token with the key pair; any failure here
                // is logged and rethrown, so the constructor fails too.
                var credentials = new SessionAWSCredentials(_perunConfiguration.AccessKey, _perunConfiguration.SecretKey, _perunConfiguration.SessionToken);
                _client = new AmazonSimpleNotificationServiceClient(credentials, RegionEndpoint.GetBySystemName(_perunConfiguration.AWSRegion));
                _logger.Debug(ClassName + ".InitializeClient => initialized SNS AWS client");
            }
            catch (Exception ex)
            {
                _logger.Error(ClassName + ".InitializeClient => initialization of SNS AWS client failed.", ex);
                throw;
            }
        }
    }
}
