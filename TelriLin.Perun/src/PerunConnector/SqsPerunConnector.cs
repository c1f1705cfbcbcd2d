/*
 * Sends messages to an SQS queue using session credentials and the region from the configuration.
 * The client is created once in the constructor and reused until Dispose releases it. Each send
 * first looks up the queue URL by name and then sends the message to that URL.
 */
using System;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using TelriLin.Contracts.Logging;
using TelriLin.Perun.PerunConfiguration;

namespace TelriLin.Perun.PerunConnector
{
    public class SqsPerunConnector : IPerunConnector
    {
        private readonly IMspLogT<MspLogTypePerun> _logger;
        private readonly PerunConfiguration.PerunConfiguration _perunConfiguration;
        private readonly string ClassName = "SqsPerunConnector";
        /// <summary>
        /// Set by InitializeClient and cleared by Dispose; SendPatchMetadataMessage assumes it is
        /// not null.
        /// </summary>
        private AmazonSQSClient _client;

        public SqsPerunConnector(IMspLogT<MspLogTypePerun> logger, PerunConfiguration.PerunConfiguration perunConfiguration)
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

        public HttpStatusCode SendPatchMetadataMessage(string msg)
        {
            // The queue name is resolved to a URL on every call, so each message costs two
            // requests; failures of either call propagate to the caller.
            var response = _client.GetQueueUrl(_perunConfiguration.SqsQueueName);
            var url = response.QueueUrl;
            var request = new SendMessageRequest();
            request.QueueUrl = url;
            request.MessageBody = msg;
            // Tags the body as JSON, matching the attribute the SNS connector adds.
            request.MessageAttributes.Add("contentType", new MessageAttributeValue {DataType = "String", StringValue = "application/json"});

            _logger.Debug(ClassName + ".SendPatchMetadataMessage => send message to AWS");
            if (_logger.IsDebugEnabled)
                _logger.Debug(ClassName + ".SendPatchMetadataMessage => message: " + msg);

            var sendMessageResponse = _client.SendMessage(request);
            
            _logger.Debug(ClassName + ".SendPatchMetadataMessage => sending message to AWS was successful");
            return sendMessageResponse.HttpStatusCode;
        }


        /// <summary>
        /// Initialize SQS client
        /// </summary>
        private void InitializeClient()
        {
            try
            {
                // Any failure building the credentials or client is logged and rethrown, so the
                // constructor fails too.
                var credentials = new SessionAWSCredentials(_perunConfiguration.AccessKey, _perunConfiguration.SecretKey, _perunConfiguration.SessionToken);
                _client = new AmazonSQSClient(credentials, RegionEndpoint.GetBySystemName(_perunConfiguration.AWSRegion));
                _logger.Debug(ClassName + ".InitializeClient => initialized SQS AWS client");
            }
            catch (Exception ex)
            {
                _logger.Error(ClassName + ".InitializeClient => initialization of SQS AWS client failed.", ex);
                throw;
            }
        }
    }
}
