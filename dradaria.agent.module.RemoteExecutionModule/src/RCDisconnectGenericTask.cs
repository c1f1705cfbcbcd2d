/*
 * Tears down a tunnel started by the generic connect task and gives its concurrency slot back.
 * Execute parses the task id and target, kills the plink process whose id is stored in the
 * registry under the target host, deletes that task's key file, and sends an event to shut down
 * the UDP and HTTP tunnels. Once parsing succeeds, Execute records code 0 and releases a slot
 * whatever KillSshTunnel returns, and failures in either teardown step are only logged.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;


using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;

using dradaria.agent.framework.logging;

using Microsoft.Win32;
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.framework.xmpp;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCDisconnectGenericTask.
    /// </summary>
    class RCDisconnectGenericTask : RemoteControlTask
    {
        private string m_RemoteControlTaskId;

        private string m_targetHostname;

        /// <summary>
        /// For "SOLIDER" this defaults to "Local" when the parameter is absent.
        /// </summary>
        private string m_IDERType;

        // Registry paths
        const string SSHRegKey = @"SOFTWARE\Branovik Technologies\OpenSshPack";
        const string SSHWorkingDirKey = @"WorkingDir";
        /// <summary>
        /// Must stay equal to RCConnectGenericTask.SSHProcessKey, because this task reads the
        /// process id the connect task wrote there.
        /// </summary>
        const string SSHProcessKey = @"SOFTWARE\Branovik Technologies\Windows Software Probe\Remote Control";
        const string KEY_REMOTECONTROL_TASKID = "RemoteControlTaskId";
        const string KEY_IDER_TYPE = "IDERType";

        // Timeout for waiting remote desktop process to be started and checking if ssh server is working
        const int timeout = 65535;

        /// <summary>
        /// To override the base class' Execute() method
        /// </summary>
        /// <param name="taskParameter">Read task parameters from this variable</param>
        /// <returns>Send the task response back in the result hashtable</returns>

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // A parse exception propagates before any teardown, so no slot is released in that
            // case.
            ParseParameter(taskParameter);

            KillSshTunnel();

            // Runs even when KillSshTunnel failed, since its return value is not checked.
            StopAlternateTunnels();

            CreateActivityResultData(m_targetIPList[0], 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));

            // Releases a slot even if the tunnel was already gone; DecreaseTaskNumber never lets
            // the count go below zero.
            RCConnectGenericTask.DecreaseTaskNumber();

            return GenerateTaskResult();
        }

        protected override void ParseParameter(Hashtable taskParameter)
        {
            // Should call the base class method first to read the base class's parameters.
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, KEY_REMOTECONTROL_TASKID, ref m_RemoteControlTaskId);

            if (m_strRCType == "SOLIDER")
            {
                ParseParameter(taskParameter, KEY_IDER_TYPE, ref m_IDERType, "Local");
            }

            m_targetHostname = m_targetIPList[0];
        }

        /// <summary>
        /// This method is used to stop the alternate (UDPandHTTP) tunnels
        /// </summary>
        private void StopAlternateTunnels()
        {
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Starting to send event to shut down UDP and HTTPS tunnels. ");
                }

                // The delegate is invoked synchronously, with the remote control task id as the
                // only tunnel property set.
                ShutDownTunnels shutDownAllTunnels =
                   new ShutDownTunnels(UIMessageExchange.shutDownAllUDPAndHTTPTunnels);
                TunnelProperties tunnelProperties = new TunnelProperties();
                tunnelProperties.RemoteControlTaskId = m_RemoteControlTaskId;

                shutDownAllTunnels(tunnelProperties);

                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Finished sending event to shut down UDP and HTTPS tunnels. ");
                }
            }
            catch (Exception e)
            {
                Logger.Error(" **** ERROR: Failed to send event to shut down UDP and HTTPS tunnels because: ", e);
            }
        }

        /// <summary>
        /// Returns true once the registry entry is removed, the process is ended or found to be
        /// gone, and the key file deletion has been attempted; other failures are logged and give
        /// false.
        /// </summary>
        private bool KillSshTunnel()
        {
            bool isSuccessful = false;

            try
            {
                RegistryKey localMachine = Registry.LocalMachine;

                string sshProcessKeyPath = SSHProcessKey + @"\" + m_targetHostname;
                RegistryKey processKeyFound =
                               localMachine.OpenSubKey(sshProcessKeyPath);

                // A missing SshProcessId raises an exception, so the subkey is kept and no process
                // is killed.
                object processId = processKeyFound.GetValue("SshProcessId");

                if (processId == null)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_007", 2) + sshProcessKeyPath);
                }

                // Unregister the sshd process from registry
                if (processKeyFound != null)
                {
                    // The entry is removed before the kill, so a kill that throws still leaves the
                    // host unregistered.
                    localMachine.DeleteSubKey(sshProcessKeyPath);
                }

                // The stored value is an integer, since SetupSshTunnel writes Process.Id.
                int intProcessId = Convert.ToInt32(processId);

                // Kill the remote desktop process
                System.Diagnostics.Process processFound = null;
                try
                {
                    // GetProcessById throws when no process has that id, which is taken to mean
                    // plink has already exited.
                    processFound = System.Diagnostics.Process.GetProcessById(intProcessId);
                }
                catch
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("ssh tunnel is ended already");
                    }
                }
                if (processFound != null)
                {
                    processFound.Kill();
                }

                string workingDir = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), CONFIG_SECTION);

                // Delete privatekey file if exist
                string privatekeyPath = workingDir + @"\PrivateKey." + m_RemoteControlTaskId;
                // Key file deletion errors are ignored so they cannot turn an ended tunnel into a
                // failure.
                try
                {
                    if (File.Exists(privatekeyPath))
                    {
                        File.Delete(privatekeyPath);
                    }
                }
                catch
                {
                }
                isSuccessful = true;
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("KillSshTunnel() failed with exception: " + e.Message);
                }
            }

            return isSuccessful;
        }
    }
}
