/*
 * Creates engine instances for a version. By default the files come from a folder named after the
 * version under the engine base path, and the binaries are checked with a new
 * CertificateValidator.
 */
using System.IO;
using AutomationManager.Common.Helpers;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Security;

namespace AutomationManager.Engine.Instances
{
    internal class InstanceProvider : IInstanceProvider
    {
        private readonly string _versionsPath;
        public InstanceProvider()
        {
            _versionsPath = PathHelper.AutomationManagerEngineBasePath;
        }

        /// <summary>
        /// A null custom path selects the default folder named by version.ToString(); for example,
        /// "1.2.3" resolves to the subfolder 1.2.3 under the base path.
        /// </summary>
        public IAutomationManagerInstance Create(ICertificateValidator certificateValidator, NormalizedVersion version, string customVersionPath = null)
        {
            return new AutomationManagerInstance(certificateValidator, version, customVersionPath ?? Path.Combine(_versionsPath, version.ToString()));
        }

        public IAutomationManagerInstance Create(NormalizedVersion version, string customVersionPath)
        {
            // Uses a new CertificateValidator, so only the certificates it lists are accepted.
            return Create(new CertificateValidator(), version, customVersionPath);
        }

        public IAutomationManagerInstance Create(NormalizedVersion version)
        {
            // Same as passing a null custom path, which selects the default version folder.
            return Create(version, null);
        }
    }
}
