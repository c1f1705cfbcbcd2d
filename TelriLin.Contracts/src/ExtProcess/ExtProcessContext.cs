/*
 * Bundles a cancellation token, a timeout and a temporary directory for running an external
 * process.
 */
using System;
using System.IO;
using System.Threading;

namespace TelriLin.Contracts.ExtProcess
{
    public class ExtProcessContext
    {
        /// <summary>
        /// With this constructor Timeout stays TimeSpan.Zero and TempDir keeps the system temp
        /// path.
        /// </summary>
        public ExtProcessContext(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
        }

        public ExtProcessContext(CancellationToken cancellationToken, TimeSpan timeout, string tempDir)
            : this(cancellationToken)
        {
            Timeout = timeout;
            // Replaces the temp path default, even with null.
            TempDir = tempDir;
        }

        public CancellationToken CancellationToken { get; set; }
        public TimeSpan Timeout { get; set; }
        public string TempDir { get; set; } = Path.GetTempPath();
    }
}
