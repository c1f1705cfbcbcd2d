/*
 * Hosts one engine version in its own application domain and forwards the engine operations into
 * it. The constructor first checks the signatures of the binaries listed in the version folder,
 * then creates the domain and loads the proxy there from that folder. Each public operation except
 * the two unload methods just calls the proxy, which runs inside the new domain. Unload tears down
 * the domain and then tries to delete the version folder, putting files back if that fails.
 * UnloadWithoutDeletingFiles only tears down the domain.
 */
using System;
using System.IO;
using AutomationManager.Common.Models;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Security;
using AutomationManager.Logging;

namespace AutomationManager.Engine.Instances
{
    internal class AutomationManagerInstance : IAutomationManagerInstance
    {
        private const string AppDomainNamePrefix = "Branovik.AutomationManager";
        private readonly AppDomain _appDomain;
        /// <summary>
        /// Remote reference to the object living in _appDomain; each call on it is marshalled into
        /// that domain, and calls fail once the domain is unloaded.
        /// </summary>
        private readonly AutomationManagerInstanceProxy _proxy;
        private readonly Log _log = new Log();
        private readonly ICertificateValidator _certificateValidator;

        public AutomationManagerInstance(ICertificateValidator certificateValidator, NormalizedVersion version, string applicationBasePath)
        {
            Version = version;
            this._certificateValidator = certificateValidator;

            // Domain names take the form "Branovik.AutomationManager.<version>", which keeps names
            // distinct per loaded version.
            var appDomainName = string.Format(AppDomainNamePrefix + ".{0}", version);
            var setup = new AppDomainSetup
            {
                ApplicationBase = applicationBasePath
            };

            this._log.InfoFormat("Creating app domain located in {1}", appDomainName, setup.ApplicationBase);
            
            // The check runs before the domain exists, so a folder with a rejected binary is never
            // loaded. ValidateAll also returns false when listing the folder or reading its
            // settings throws.
            if (!this._certificateValidator.ValidateAll(applicationBasePath))
            {
                throw new InvalidOperationException($"One or more DLLs contain invalid certificate. AppDomain: {appDomainName}, location: {applicationBasePath}.");
            }

            // The new domain shares the current domain's evidence but resolves assemblies from the
            // version folder given in the setup.
            _appDomain = AppDomain.CreateDomain(appDomainName, AppDomain.CurrentDomain.Evidence, setup);

            // The proxy's assembly is loaded from the version folder under the same file name as
            // the host's copy, so the object runs that version's code; because the class derives
            // from MarshalByRefObject, the host receives a remote reference rather than a copy.
            _proxy = (AutomationManagerInstanceProxy)_appDomain.CreateInstanceFromAndUnwrap(Path.Combine(applicationBasePath, Path.GetFileName(typeof(AutomationManagerInstanceProxy).Assembly.Location)), typeof(AutomationManagerInstanceProxy).FullName);
            
            this._log.DebugFormat("Created app domain: {0}", appDomainName);
        }

        /// <summary>
        /// Creates no domain, validator or proxy and leaves Version unset.
        /// </summary>
        protected AutomationManagerInstance()
        {
        }

        public NormalizedVersion Version { get; private set; }

        // Proxied methods

        public AutomationManagerResponse Initialize(AutomationManagerConfiguration configuration)
        {
            return _proxy.Initialize(configuration);
        }

        public AutomationManagerResponse Shutdown()
        {
            return _proxy.Shutdown();
        }

        public PolicyRunningStatusResponse IsPolicyInstanceRunning(Guid instanceId)
        {
            return _proxy.IsPolicyInstanceRunning(instanceId);
        }

        public ExecutePolicyResponse ExecutePolicy(AutomationPolicyParameters policyParameters)
        {
            return _proxy.ExecutePolicy(policyParameters);
        }

        public AutomationManagerResponse Stop(Guid instanceId)
        {
            return _proxy.Stop(instanceId);
        }

        public PolicyInstanceLogResponse GetPolicyInstanceLog(Guid instanceId)
        {
            return _proxy.GetPolicyInstanceLog(instanceId);
        }

        public PolicyInstanceStatusResponse GetPolicyInstanceStatus(Guid instanceId)
        {
            return _proxy.GetPolicyInstanceStatus(instanceId);
        }

        public PolicyCountResponse GetRunningPolicyCount()
        {
            return _proxy.GetRunningPolicyCount();
        }

        // Local methods

        public void Unload()
        {
            // Name and location are read before unloading, because the domain's properties can no
            // longer be read once it is unloaded.
            var appDomainName = this._appDomain.FriendlyName;
            var appDomainLocation = this._appDomain.SetupInformation.ApplicationBase;

            AppDomain.Unload(this._appDomain);

            this._log.DebugFormat("Unloaded app domain {0}", appDomainName);

            var appDomainDirectory = new DirectoryInfo(appDomainLocation);
            // The randomly named holding folder is created inside the folder that is to be
            // deleted, so the final recursive delete removes it too; for a version folder X it
            // becomes X followed by a random name.
            var moveTempDirectory = Directory.CreateDirectory(Path.Combine(appDomainLocation, Path.GetRandomFileName()));

            try
            {
                // Only top-level files are moved aside, each copied and then deleted; a file still
                // in use makes Delete throw, which sends control to the catch with some files
                // already moved.
                foreach (FileInfo file in appDomainDirectory.EnumerateFiles())
                {
                    file.CopyTo(Path.Combine(moveTempDirectory.FullName, file.Name));
                    file.Delete();
                }

                // Removes any subfolders as well as the now-empty holding folder.
                Directory.Delete(appDomainLocation, true);

                this._log.DebugFormat("The app domain {0} assemblies are deleted.", appDomainName);
            }
            catch
            {
                // Copies whose original was already deleted are moved back, while files still
                // present are left as they are, so the folder regains every top-level file it had
                // before.
                foreach (FileInfo file in moveTempDirectory.EnumerateFiles())
                {
                    if (!File.Exists(Path.Combine(appDomainDirectory.FullName, file.Name)))
                    {
                        file.MoveTo(Path.Combine(appDomainDirectory.FullName, file.Name));
                    }
                }

                // The holding folder is removed with the copies that were not needed, and the
                // failure is logged rather than rethrown, so Unload returns normally.
                moveTempDirectory.Delete(true);
                this._log.Error(string.Format("App domain {0} assemblies could not be deleted.", appDomainName));
            }
        }

        public void UnloadWithoutDeletingFiles()
        {
            var appDomainName = this._appDomain.FriendlyName;

            // Only the domain goes away; the version folder and all its files remain on disk.
            AppDomain.Unload(this._appDomain);

            this._log.DebugFormat("Unloaded app domain {0} without deleting the files.", appDomainName);
        }
    }
}
