/*
 * Sends a patch metadata message to Perun and turns the outcome into a SendResult. HTTP OK counts
 * as success, and any other status is a failure that carries the status name. A thrown exception
 * is logged and returned as a failure that carries the exception text. The constructor builds one
 * Perun logger and one configuration loader from the injected download and file utilities, and
 * every Send reuses both.
 */
using System;
using System.Net;
using TelriLin.Common.Utility;
using TelriLin.Contracts.Common.Utility;
using TelriLin.Contracts.FileCacheServiceAgent;
using TelriLin.Contracts.Logging;
using TelriLin.Logging;
using TelriLin.Perun.PerunConfiguration;
using TelriLin.Perun.PerunConnector;

namespace FileCacheServiceAgent.Send.Senders
{
    internal class PatchMetadataSender : ISender
    {
        private readonly IMspLog _logger;
        private readonly IMspLogT<MspLogTypePerun> _perunLogger;
        private readonly IPerunConfigurationLoader _perunConfigurationLoader;
        private readonly string ClassName = "PatchMetadataSender";

        public PatchMetadataSender(IMspLog logger, IDownloadUtility downloadUtility, IFileIoUtility fileIoUtility)
        {
            _logger = logger;
            _perunLogger = new MspLogT<MspLogTypePerun>();
            _perunConfigurationLoader = new PerunConfigurationLoader(_perunLogger, downloadUtility, fileIoUtility);
        }

        public SendResult Send(object message)
        {
            try
            {
                // A new connector is created and disposed on every call, and only the
                // configuration loader carries over between sends.
                using (var perunConnector = PerunConnectorFactory.CreateConnector(_perunLogger, _perunConfigurationLoader))
                {
                    // The message is cast with "as string", so a message that is not a string is
                    // passed on as null.
                    HttpStatusCode statusCode =
                        perunConnector.SendPatchMetadataMessage(message as string);

                    SendResult result;
                    if (statusCode == HttpStatusCode.OK)
                    {
                        result = new SendResult(SendStatus.SIP_SEND_SUCCESS);
                    }
                    else
                    {
                        // The status name goes in as the detail, for example
                        // HttpStatusCode.NotFound gives "NotFound".
                        result = new SendResult(SendStatus.SIP_SEND_FAIL, statusCode.ToString());

                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // This catch covers creating the connector, sending and disposing it.
                // ex.ToString() includes the stack trace, which is both logged and returned to the
                // caller.
                string errMessage = "connection to Perun failed. " + ex.ToString();
                _logger.Error(ClassName + ".Send => " + errMessage);
                return new SendResult(SendStatus.SIP_SEND_FAIL, errMessage);
            }
        }
    }
}
