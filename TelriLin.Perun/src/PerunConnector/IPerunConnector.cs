using System;
using System.Net;

namespace TelriLin.Perun.PerunConnector
{
    /// <summary>
    /// Interface for Perun sender component.
    /// </summary>
    public interface IPerunConnector : IDisposable
    {
        /// <summary>
        /// Sends patch metadata message to either SQS queue or SNS topic. Blocking call.
        /// </summary>
        /// <param name="msg">Message in JSON format to be sent.</param>
        HttpStatusCode SendPatchMetadataMessage(string msg);
    }
}
