/*
 * Runs inside a version's application domain and carries out the engine operations there, mostly
 * returning response objects with result codes in place of exceptions. Initialize must run first:
 * it stores the configuration that ExecutePolicy reads, builds the policy handler once through the
 * strategy picked by execution type, and registers the data provider. ExecutePolicy chooses
 * between a redirected run of an existing instance, the RMM script runner and the standard
 * executor. Each of them records into the shared results store, which the status, log, stop and
 * count methods then query. Stored results are pruned by marking instances for removal and then
 * calling Cleanup.
 */
using AutomationManager.Common.Helpers;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Initialization;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Monitoring;
using AutomationManager.Engine.Monitoring.PolicyExecution;
using AutomationManager.Engine.Security;
using PolicyExecutionEngine;
using PolicyExecutionEngine.DataProvider;
using PolicyExecutor;
using PolicyExecutionEngine.PolicyExecutor;
using PolicyExecutor.Utils;
using System;
using AutomationManager.Logging;
using System.Net;
using System.Security.Permissions;
using System.Xml;

namespace AutomationManager.Engine.Instances
{
    /// <summary>
    /// Created in the version's domain through CreateInstanceFromAndUnwrap, which uses the public
    /// parameterless constructor; the host reaches it through a remoting reference, so arguments
    /// and results cross the domain boundary.
    /// </summary>
    [Serializable()]
    internal class AutomationManagerInstanceProxy : MarshalByRefObject
    {
        /// <summary>
        /// Shared by every executor and every query; it holds per-instance status, start time and
        /// output until instances are removed or pruned.
        /// </summary>
        private readonly IResultsStore _resultsStore;
        private readonly IFileCacheProvider _fileCacheProvider;
        private readonly IPowerShellUtility _powerShellUtility;
        private readonly IInitializationStrategyProvider _initializationStrategyProvider;
        /// <summary>
        /// Set by Initialize and read by ExecutePolicy for the execution type and the config
        /// string.
        /// </summary>
        private AutomationManagerConfiguration configuration;
        /// <summary>
        /// Built by the first Initialize that gets far enough and kept across later Initialize
        /// calls; Shutdown disposes it and clears it, so the next Initialize builds a fresh one.
        /// </summary>
        private IPolicyHandler policyHandler;
        /// <summary>
        /// Replaced on every Initialize; null under RMM, and passed to the redirected and standard
        /// executors.
        /// </summary>
        private IDataProvider dataProvider;

        public AutomationManagerInstanceProxy()
        : this(new ResultsStore(), new FileCacheProvider(), new PowerShellUtility(), new InitializationStrategyProvider())
        {
        }

        /// <summary>
        /// Returning null gives the object an unlimited remoting lease, so the host's reference
        /// stays usable for as long as the domain lives instead of expiring after idle time.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            return null;
        }

        Log _log = new Log();

        /// <summary>
        /// The public constructor passes the default implementations here.
        /// </summary>
        internal AutomationManagerInstanceProxy(
            IResultsStore resultsStore,
            IFileCacheProvider fileCacheProvider,
            IPowerShellUtility powerShellUtility,
            IInitializationStrategyProvider initializationStrategyProvider)
        {
            this._resultsStore = resultsStore;
            this._fileCacheProvider = fileCacheProvider;
            this._powerShellUtility = powerShellUtility;
            this._initializationStrategyProvider = initializationStrategyProvider;
        }

        public AutomationManagerResponse Initialize(
            AutomationManagerConfiguration config)
        {
            // Stored before anything can fail, so the configuration stays set even when Initialize
            // returns a failure.
            configuration = config;

            try
            {
                // For DravoVik with a config string the data provider is built here and stored on
                // the config, which the DravoVik strategy then reuses instead of building another.
                if (!string.IsNullOrEmpty(config.ConfigString) && config.ExecutionType == ExecutionType.DravoVik)
                {
                    DravoVikConfiguration dravoVikConfiguration = new DravoVikConfiguration();
                    dravoVikConfiguration.Initialize(config.ConfigString);
                    config.DataProvider = new DravoVikDataProvider(dravoVikConfiguration);
                }
                // Set before the PowerShell check, so it applies even when initialization stops
                // there.
                PSLogging.FileUtils.LogPath = config.LogFilePath;
                _log.Info("Initializing AM");

                // On a PowerShell version below the minimum, the method returns before touching
                // the handler or data provider, leaving any earlier ones in place.
                if (!_powerShellUtility.VerifyVersionInstalled(_powerShellUtility.MinVersionSupported))
                {
                    _log.Error($" *** ERROR: Installed PowerShell is too old. AM requires a minimum PowerShell version of '{_powerShellUtility.MinVersionSupported}'");
                    _log.Info($"Initialization failed");
                    return AutomationManagerResponse.Failed(ResultCodes.InstalledPowerShellVersionIsLow);
                }

                // The default provider throws ArgumentOutOfRangeException for a type other than
                // DravoVik or Rmm, which the catch below turns into InitializeFailed.
                var strategy = this._initializationStrategyProvider.Get(config);

                // The handler is created only once, so a second Initialize with another execution
                // type keeps the first handler and replaces only the data provider.
                if (this.policyHandler == null)
                {
                    this.policyHandler = strategy.InitializePolicyHandler(this._resultsStore);
                }

                this.dataProvider = strategy.InitializeDataProvider();
                // Registration happens even for the null provider returned under RMM.
                DataProviderRegistrar.RegisterDataProvider(this.dataProvider);

                this._log.InfoFormat("DataProvider of type {0} registered", this.dataProvider?.GetType().Name ?? "<null>");

                PowerShellEncoding.Configure();
                
                this._log.Info("AM initialized");
                
                return AutomationManagerResponse.Successful;
            }
            catch (Exception ex)
            {
                // Any failure after the configuration was stored ends here, including a config
                // string that DravoVikConfiguration cannot parse; a handler created before the
                // failure stays set.
                _log.Error("AM initialization failed with the exception:", ex);
                _log.Error(" *** ERROR: Automation Initialization failed.");
                return AutomationManagerResponse.Failed(ResultCodes.InitializeFailed);
            }
        }

        public AutomationManagerResponse Shutdown()
        {
            // With no handler, for example before Initialize or after an earlier Shutdown, the
            // method still reports OK.
            AutomationManagerResponse response = new AutomationManagerResponse();

            _log.Info("Shutting down");

            try
            {
                if (policyHandler != null)
                {
                    // The field is cleared only after both calls return, so if either throws the
                    // handler stays set and the response carries Error.
                    policyHandler.Shutdown();
                    policyHandler.Dispose();
                    policyHandler = null;

                    _log.Info("Successfully shut down");
                }

                response.ResultCode = ResultCodes.OK;
                return response;
            }
            catch (Exception ex)
            {
                _log.Error("Shutdown failed with an exception: ", ex);
                response.ResultCode = ResultCodes.Error;
                return response;
            }
        }

        public PolicyRunningStatusResponse IsPolicyInstanceRunning(Guid policyInstanceId)
        {
            _log.InfoFormat("Executing IsPolicyInstanceRunning in {0}", AppDomain.CurrentDomain.FriendlyName);

            // IsRunning is true only for ExecutorProcessRunning; any other stored status is
            // reported through PolicyStatus with IsRunning false.
            PolicyRunningStatusResponse response = new PolicyRunningStatusResponse { ResultCode = ResultCodes.OK };

            _log.InfoFormat("Checking whether {0} policy is still being executed.", policyInstanceId);

            try
            {
                PolicyStatus policyStatus = _resultsStore.GetStatus(policyInstanceId);
                _log.InfoFormat("Checked whether {0} policy is still being executed. Status: {1}", policyInstanceId, policyStatus);
                // The start time is converted to UTC and cut to whole seconds in 24-hour form, so
                // a start at 14:05:09.731 UTC is written with time 14:05:09.
                response.StartTime = _resultsStore.GetStartTime(policyInstanceId).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
                response.PolicyStatus = (int) policyStatus;
                response.IsRunning = policyStatus == PolicyStatus.ExecutorProcessRunning;
                return response;
            }
            catch (PolicyNotFoundException exception)
            {
                // An unknown instance is reported as PolicyNotFound with IsRunning false, and the
                // response has no start time or status set.
                _log.Error($"Getting policy {policyInstanceId} status: {ResultCodes.PolicyNotFound}", exception);
                response.ResultCode = ResultCodes.PolicyNotFound;
                response.IsRunning = false;
                return response;
            }
            catch (Exception exception)
            {
                _log.Error("Error during IsPolicyInstanceRunning method execution", exception);
                response.ResultCode = ResultCodes.Error;
                response.IsRunning = false;
                return response;
            }
        }

        public ExecutePolicyResponse ExecutePolicy(AutomationPolicyParameters policyParameters)
        {
            // A new instance ID is made on every call; the redirected path below discards it and
            // reports the caller's ID instead.
            var generatedInstanceId = Guid.NewGuid();

            ExecutePolicyResponse executePolicyResponse = new ExecutePolicyResponse
            {
                PolicyInstanceId = generatedInstanceId
            };

            // A redirected request with a non-empty instance ID runs for that existing instance
            // through AmxExecutor, without payload XML, credentials or cache, and skips the
            // execution-type branch; with an empty ID it falls through and runs as a new instance.
            if (policyParameters.IsRedirected && policyParameters.PolicyInstanceId != Guid.Empty)
            {
                var exitCode = new AmxExecutor(
                    new PolicyInformation
                    {
                        Id = policyParameters.PolicyId,
                        InstanceId = policyParameters.PolicyInstanceId,
                        Parameters = policyParameters.Parameters,
                        ConfigurationData = this.configuration.ConfigString
                    },
                    _resultsStore, dataProvider).Perform();

                executePolicyResponse.PolicyInstanceId = policyParameters.PolicyInstanceId;
                executePolicyResponse.ExitCode = exitCode;
                    // ResultCode is OK whatever exit code AmxExecutor returns; the exit code is
                    // passed back to the caller.
                    executePolicyResponse.ResultCode = ResultCodes.OK;
                return executePolicyResponse;
            }

            PolicyInformation policyInformation = new PolicyInformation
            {
                Id = policyParameters.PolicyId,
                InstanceId = generatedInstanceId,
                Parameters = policyParameters.Parameters,
                ConfigurationData = this.configuration.ConfigString,
                Xml = policyParameters.PayloadXml,
            };

            // RMM runs the payload through the script runner with the caller's credential object,
            // and ResultCode comes from the runner rather than being fixed at OK.
            if (this.configuration.ExecutionType == ExecutionType.Rmm)
            {
                var scriptRunner = new ScriptRunnerExecutor(this._resultsStore, policyInformation, policyParameters.Credential);
                executePolicyResponse.ResultCode = scriptRunner.Perform();
                executePolicyResponse.Results = scriptRunner.Results;

                // A null XmlResolver stops the task output from resolving external entities or DTD
                // references while it loads.
                var taskOutputDoc = new XmlDocument { XmlResolver = null };
                taskOutputDoc.LoadXml(scriptRunner.TaskOutput);

                // The task output needs both /TaskOutput/ExitCode and /TaskOutput/ErrorOutput, and
                // a missing node makes the call throw. A non-numeric exit code leaves 0: "3" gives
                // 3, while "" or "abc" gives 0.
                int.TryParse(taskOutputDoc.SelectSingleNode("/TaskOutput/ExitCode").InnerText, out var exitCode);
                executePolicyResponse.ExitCode = exitCode;
                executePolicyResponse.ErrorOutput = taskOutputDoc.SelectSingleNode("/TaskOutput/ErrorOutput").InnerText;

                // The RMM results are already in the response, so the instance is marked for
                // removal and the store is pruned straight away.
                this._resultsStore.SetForRemoval(policyInformation.InstanceId);
                this.CleanResultStore();
            }
            else
            {
                // Standard path: credentials are built from user, password and domain, and the
                // payload length and digest go with the file cache provider to the executor.
                var credentials = new NetworkCredential(policyParameters.User, policyParameters.Password, policyParameters.Domain);

                var cacheInformation = new CacheInformation
                {
                    Provider = this._fileCacheProvider,
                    FileLength = policyParameters.PayloadLength,
                    FileDigest = policyParameters.PayloadDigest
                };

                // Unlike the RMM path, this executor is given the policy handler built by
                // Initialize, which holds the concurrent-job limit.
                var executor = new StandardExecutor(policyHandler, this._resultsStore, policyInformation, credentials, cacheInformation, policyParameters.RunAsLoggedOnUser, dataProvider);
                try
                {
                    executePolicyResponse.ExitCode = executor.Perform(); // this method will throw an exception if the policy must not be executed
                    executePolicyResponse.ResultCode = ResultCodes.OK;
                }
                catch (Exception ex)
                {
                    // Only this path turns an executor exception into an Error response; the
                    // message is placed in Results and ExitCode is left unset.
                    executePolicyResponse.Results = $"This policy has encountered an exception and will not be executed: {ex.Message}";
                    executePolicyResponse.ResultCode = ResultCodes.Error;
                }
            }

            return executePolicyResponse;
        }

        public AutomationManagerResponse Stop(Guid instanceId)
        {
            try
            {
                _log.InfoFormat("Terminating processes for policy instance ID: {0}", instanceId);

                // The handler's StopPolicy kills the processes as well, and keeps a queued instance
                // from starting.
                if (policyHandler != null)
                    policyHandler.StopPolicy(instanceId);
                else
                    PolicyProcessKiller.KillProcesses(instanceId);
                // The entry is removed after the processes are stopped. A PolicyNotFoundException
                // from either step gives PolicyNotFound, and other exceptions pass to the caller.
                _resultsStore.RemovePolicy(instanceId);

                return AutomationManagerResponse.Successful;
            }
            catch (PolicyNotFoundException exception)
            {
                _log.WarnFormat("Couldn't stop policy because it was not found. Policy instance ID: {0}. Exception message {1}", instanceId, exception.Message);
                return AutomationManagerResponse.Failed(ResultCodes.PolicyNotFound);
            }
        }

        public PolicyInstanceLogResponse GetPolicyInstanceLog(Guid policyInstanceId)
        {
            _log.Info("GetPolicyInstanceLog: " + policyInstanceId.ToString());
            var response = new PolicyInstanceLogResponse();

            try
            {
                // The log is read before the status check, so it is returned whatever the status;
                // only instances with status Success are then marked, while failed or running ones
                // keep their entries.
                response.Log = _resultsStore.GetResults(policyInstanceId);

                //CRM 00365482 - Policies failing due to large amounts of standard output
                //Clear results store after results are collected.
                //Setting policies to be removeed will clear results on next execution of method.
                if (_resultsStore.GetStatus(policyInstanceId) == PolicyStatus.Success)
                {
                    // Cleanup runs before this instance is marked, so this call prunes instances
                    // marked earlier, and this one goes on a later cleanup, after its log has been
                    // read.
                    CleanResultStore();
                    _resultsStore.SetForRemoval(policyInstanceId);
                    
                    _log.Info("Store Policy Count: " + _resultsStore.GetPolicyCount().ToString());
                }

                response.ResultCode = ResultCodes.OK;
                return response;
            }
            catch (PolicyNotFoundException exception)
            {
                _log.Error(exception.Message);
                response.ResultCode = ResultCodes.PolicyNotFound;
                return response;
            }
            catch (Exception exception)
            {
                _log.Error(exception);
                response.ResultCode = ResultCodes.Error;
                return response;
            }
        }

        public PolicyInstanceStatusResponse GetPolicyInstanceStatus(Guid policyInstanceId)
        {
            _log.Info(string.Format("Getting policy {0} status.", policyInstanceId));

            // Status starts as Unknown, so the not-found and error responses still carry a defined
            // status.
            PolicyInstanceStatusResponse response = new PolicyInstanceStatusResponse { Status = ExecutionStatus.Unknown };

            try
            {
                PolicyStatus policyStatus = _resultsStore.GetStatus(policyInstanceId);
                _log.Info(string.Format("Checked policy {0} status: {1}", policyInstanceId, policyStatus));
                // The stored enum value is sent as its integer, the same form
                // IsPolicyInstanceRunning uses.
                response.Status = (int)policyStatus;
                response.ResultCode = ResultCodes.OK;
                return response;
            }
            catch (PolicyNotFoundException exception)
            {
                var message = string.Format("Getting policy {0} status: {1}", policyInstanceId, ResultCodes.PolicyNotFound);
                _log.Error(message, exception);
                response.ResultCode = ResultCodes.PolicyNotFound;
                return response;
            }
            catch (Exception exception)
            {
                _log.Error(exception);
                response.ResultCode = ResultCodes.Error;
                return response;
            }
        }

        public PolicyCountResponse GetRunningPolicyCount()
        {
            // Cleanup runs before counting, so the count reflects the store after pruning.
            CleanResultStore();
            return new PolicyCountResponse { ResultCode = ResultCodes.OK, RunningPolicyCount = _resultsStore.GetPolicyCount() };
        }
          
        /// <summary>
        /// Used by the RMM path of ExecutePolicy, by GetPolicyInstanceLog and by
        /// GetRunningPolicyCount; the counts before and after are logged to show what was pruned.
        /// </summary>
        private void CleanResultStore()
        {
            _log.Info("Calling clean up: " + _resultsStore.GetPolicyCount().ToString());
            _resultsStore.Cleanup();
            _log.Info("Store Policy Count after cleanup: " + _resultsStore.GetPolicyCount().ToString());
        }
    }
}
