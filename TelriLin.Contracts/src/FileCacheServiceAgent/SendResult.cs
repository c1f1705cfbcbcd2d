/*
 * Records a send status with an optional error message. Each construction stamps LastStatusChange
 * with the current UTC time.
 */
using System;

namespace TelriLin.Contracts.FileCacheServiceAgent
{
    [Serializable]
    public class SendResult
    {
        /// <summary>
        /// Leaves ErrorMessage null.
        /// </summary>
        public SendResult(SendStatus status) : this(status, null) { }
        public SendResult(SendStatus status, string errorMessage)
        {
            Status = status;
            ErrorMessage = errorMessage;
            LastStatusChange = DateTime.UtcNow;
        }

        public SendStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime LastStatusChange { get; set; }
    }
}
