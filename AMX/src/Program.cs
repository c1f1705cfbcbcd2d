/*
 * Runs one policy instance as a child process and hands its log back to the agent that started it.
 * Main configures logging, prunes old log files and parses arguments with AutoManExecutor. It then
 * connects to a named pipe keyed by the policy instance id before running the policy, so a connect
 * failure ends Main before any policy work. ExecutePolicy starts the policy through
 * AutomationManagerClient, polls it once per second until it stops, and returns its log text,
 * which Main writes to the pipe. Exit code 0 means the agent read the results; 1 means bad
 * arguments, a send error or a read timeout.
 */
using System;
using System.Reflection;
using System.Threading;
using AutomationManager.Common.IPC;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Engine.Monitoring;
using AutomationManager.Logging;
using AutomationManager.Common;
using AutomationManager.Common.Helpers;


namespace AMX
{
    internal class Program
    {
        private const string AmxPipePrefix = "AMX_";
        /// <summary>
        /// How long Main waits for the agent to read the sent results before exiting with code 1.
        /// </summary>
        private static readonly TimeSpan ResultsWaitForReadTimeout = TimeSpan.FromMinutes(1);
        private static readonly Log _log = new Log("STARTUP_ARGS_LOGGER");

        private static int Main(string[] args)
        {
            Log.Configure(String.Empty);
            _log.Debug($"*** AMX v{Assembly.GetExecutingAssembly().GetName().Version}, .Net Runtime {Environment.Version} ***");

            _log.Debug("Removing old and redundant AMX log files");
            try
            {
                // Cleanup failures are logged and ignored, so they never stop a policy run.
                LogFileCleanupTask.CreateWithAmLogRecorder(_log).CleanUp();
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Failed to remove old and redundant AMX log files with an exception.");
                _log.Error(ex);
            }

            _log.Info("AMX starting");
            var amx = new AutoManExecutor();
            // With invalid arguments the usage is printed and AMX ends without running a policy.
            if (!amx.GetParameters(args))
            {
                Environment.Exit(1);
                return 1;
            }
            // The config holds the decrypted password, so only whether it is set is logged, as
            // "***".
            _log.Info($"Parameters: PolicyID [{amx.PolicyId}] PolicyInstanceID [{amx.PolicyInstanceId}] Config [{(string.IsNullOrEmpty(amx.Config) ? string.Empty : "***")}] ");
            if (!string.IsNullOrEmpty(amx.StartParameters))
                _log.Info($"StartParameters: [{amx.StartParameters}]");

            // The using block closes the pipe once the results have been read on the success path.
            using (var pipe = ConnectToParentProcess(amx.PolicyInstanceId))
            {
                var outMessage = ExecutePolicy(amx);

                try
                {
                    _log.Info("Sending policy execution results to agent.");
                    pipe.SendMessage(outMessage);

                    // A false result means the agent did not read the message within one minute.
                    if (!pipe.WaitForMessageRead(ResultsWaitForReadTimeout))
                    {
                        _log.Fatal("Timeout elapsed waiting for agent to read policy execution results.");
                        Environment.Exit(1);
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    _log.FatalFormat("Error sending policy execution results to agent:\n{0}", ex);
                    Environment.Exit(1);
                    return 1;
                }
            }
            _log.Info("Policy executed, AMX exiting");
            _log.DeleteEmptyLogFile();
            Environment.Exit(0);
            return 0;
        }

        private static InterProcessPipeClient ConnectToParentProcess(Guid policyInstanceId)
        {
            InterProcessPipeClient pipe;
            try
            {
                // The pipe name is "AMX_" followed by the instance GUID in its default string
                // form.
                pipe = InterProcessPipe.Connect(AmxPipePrefix + policyInstanceId);
            }
            catch (Exception ex)
            {
                _log.Error("Unable to connect to parent process: " + ex);
                // Rethrown after logging; Main does not catch it, so AMX ends without running the
                // policy.
                throw;
            }
            return pipe;
        }

        private static string ExecutePolicy(AutoManExecutor amx)
        {
            var amClient = new AutomationManagerClient();

            // ConfigString receives the config whose password CommandLine has already decrypted
            // and re-encoded as base64.
            amClient.Initialize(new AutomationManagerConfiguration
            {
                StartupVersion = new AutomationManager.Common.Models.NormalizedVersion(Assembly.GetExecutingAssembly().GetName().Version),
                ConfigString = amx.Config,
                ExecutionType = ExecutionType.Integration,
                LogFilePath = PathHelper.AutomationManagerProgramDataLogsPath,
                SeparateInstallerDisabled = true,
                IsAmxInitialization = true
            });

            // Provide Automation Manager with our policy parameters.
            var policyParameters = new AutomationPolicyParameters
            {
                PolicyId = amx.PolicyId,
                Parameters = amx.StartParameters,
                PolicyInstanceId = amx.PolicyInstanceId,
                IsRedirected = true
            };

            amClient.ExecutePolicy(policyParameters);

            var response = new PolicyRunningStatusResponse {ResultCode = -1};
            // Polls once per second until the instance reports it is running or the result code is
            // Success, instance-not-found or instance-not-running; no other condition ends this
            // loop.
            while (!response.IsRunning && response.ResultCode != (int) AutomationManagerResponseCodes.Success && response.ResultCode != (int) AutomationManagerResponseCodes.AutomationManagerPolicyInstanceNotFound && response.ResultCode != (int) AutomationManagerResponseCodes.AutomationManagerPolicyInstanceNotRunning)
            {
                response = amClient.IsPolicyInstanceRunning(amx.PolicyInstanceId);
                Thread.Sleep(1000);
            }

            var policyResponse = new PolicyInstanceStatusResponse {Status = (int) PolicyStatus.PolicyStatus_Unknown};

            // Polls once per second while the status is not finished and each query returns
            // Success; any other result code ends polling with the status unfinished.
            while (policyResponse.Status != (int) PolicyStatus.PolicyStatus_Finished && policyResponse.ResultCode == (int) AutomationManagerResponseCodes.Success)
            {
                policyResponse = amClient.GetPolicyInstanceStatus(amx.PolicyInstanceId);
                Thread.Sleep(1000);
            }

            // A null log becomes an empty string, so Main always sends a non-null message.
            return (amClient.GetPolicyInstanceLog(amx.PolicyInstanceId).Log) ?? string.Empty;
        }
    }
}
