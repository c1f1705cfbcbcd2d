/*
 * Sets up a reverse SSH tunnel from this agent to an SSH server so a remote control session can
 * reach the target host, and caps how many tunnels may run at once. Execute takes a slot from a
 * static counter, reads the task parameters, asks the base class whether the required server is
 * available, and then runs SetupSshTunnel. SetupSshTunnel writes the private key to a per-task
 * file, starts plink.exe with one or two -R forwards, and records the plink process id in the
 * registry under the target host's name, where the disconnect task looks for it. A failed connect
 * gives its slot back at once; a successful one keeps it until RCDisconnectGenericTask calls
 * DecreaseTaskNumber. Tunnel setup is serialized within the process by a static mutex, and
 * InstallSsh's check, download and install steps are serialized by their own lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

using Microsoft.Win32;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.network;
using dradaria.agent.framework.logging;


namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCConnectGeneriTask.
    /// </summary>
    class RCConnectGenericTask: RemoteControlTask
    {
        // Registry paths
        private const string SSHRegKey = @"SOFTWARE\Branovik Technologies\OpenSshPack";
        private const string SSHWorkingDirKey = @"WorkingDir";
        /// <summary>
        /// HKLM path under which each tunnel's plink process id is stored, one subkey per target
        /// host; RCDisconnectGenericTask reads the same literal path, so both values must stay
        /// equal.
        /// </summary>
        internal const string SSHProcessKey = @"SOFTWARE\Branovik Technologies\Windows Software Probe\Remote Control";

        /// <summary>
        /// Used as the suffix of the private key file name, so concurrent tunnels for different
        /// tasks write different files.
        /// </summary>
        private string m_RemoteControlTaskId = "";

        /// <summary>
        /// Set to the first target IP; it is both the forward destination in the -R arguments and
        /// the registry subkey name, so process records are keyed by host rather than by task.
        /// </summary>
        private string m_targetHostname = "";

        // Keys in taskParameter
        internal const string KEY_REMOTECONTROL_TASKID = "RemoteControlTaskId";
        /// <summary>
        /// Optional keys for a second forward; one is added to the plink command only when both
        /// values end up non-empty.
        /// </summary>
        private const string KEY_REMOTE_PORT2 = "RemotePort2";
        private const string KEY_HOST_PORT2 = "HostPort2";

        private string m_RemotePort2 = "";
        private string m_HostPort2 = "";
        /// <summary>
        /// IDER keys are read only when the remote control type is "SOLIDER".
        /// </summary>
        private const string KEY_IDER_TYPE = "IDERType";
        private const string KEY_IDER_IMAGETYPE = "IDERImageType";
        private const string KEY_IDER_FLOPPY_DRIVE = "IDERFloppyDrive";
        private const string KEY_IDER_FLOPPY_IMAGE = "IDERFloppyImage";
        private const string KEY_IDER_CDROM_DRIVE = "IDERCDROMDrive";
        private const string KEY_IDER_CDROM_IMAGE = "IDERCDROMImage";
        /// <summary>
        /// Read only for the remote desktop type; the value becomes plink's -pw argument when
        /// neither the second-port branch nor the PuTTY key branch applies.
        /// </summary>
        private const string KEY_SSH_PWD = "SSHPassword";


        private string m_IDERType = "";
        private string m_IDERImageType = "";
        private string m_IDERFloppyDrive = "";
        private string m_IDERFloppyImage = "";
        private string m_IDERCDROMDrive = "";
        private string m_IDERCDROMImage = "";

        // Timeout for waiting remote desktop process to be started and checking if ssh server is working
        const int timeout = 65535;

        /// <summary>
        /// Stays "" for every type other than remote desktop, and is masked in the debug log of the
        /// plink arguments.
        /// </summary>
        private string m_sshPassword = "";

        /// <summary>
        /// Process-wide count of tunnels holding a slot, shared by all instances and by the
        /// disconnect task; it is read and changed only under lockTaskNumber.
        /// </summary>
        private static int taskNumber = 0;

        /// <summary>
        /// Read once, when the class is first initialized, so a later configuration change does not
        /// alter the limit for this process.
        /// </summary>
        private static int maxTaskNumberAllowed = GetMaxRemoteControlTaskNumber();
        private static object lockTaskNumber = new object();

        /// <summary>
        /// Held for InstallSsh's whole check, download and install sequence, so two threads cannot
        /// both find the package missing and run the installer.
        /// </summary>
        private static object lockIsOpenSshInstalled = new object();
        /// <summary>
        /// An unnamed mutex, so it orders calls only within this process; SetupSshTunnel releases
        /// it in a finally block on the same thread that acquired it, which a mutex requires.
        /// </summary>
        private static Mutex fileMutex = new Mutex();


        /// <summary>
        /// To override the bast class's execute method
        /// </summary>
        /// <param name="taskParameter"></param>
        /// <returns></returns>

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // Takes a slot from the shared concurrency counter; a connect that fails gives it
            // back here, and the disconnect task gives back the slot of one that succeeded.
            if (IsMaxTaskNumberReached())
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_001", 0));

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ParseParameter() begin");
            }

            // A parse failure gives the slot back before rethrowing; without this the counter
            // would stay raised and the limit would eventually refuse every connect.
            try
            {
                ParseParameter(taskParameter);
            }
            catch
            {
                DecreaseTaskNumber();
                throw;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ParseParameter() end");
            }

            if (Logger.IsDebugEnabled) 
            {
                Logger.Debug("TestServerAvailability() begin");
            }

            // When the server check fails, code 999 is recorded and the tunnel step below is
            // skipped, so isSuccessful stays false and the slot is released.
            bool isSuccessful = TestServerAvailability();

            if (!isSuccessful)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("The required server is not running: " + m_strRCType);
                }

                // Results are keyed by m_targetIPList[0], which ParseParameter has already read,
                // so the list is known to be non-empty at this point.
                CreateActivityResultData(m_targetIPList[0], 999, NLocalMsg.Get_Exception_String("AG_ERR_REMO_045", 0) + m_strRCType);
            }

            if (Logger.IsDebugEnabled) 
            {
                Logger.Debug("TestServerAvailability() end");
            }            

            // VNC do not require any client for the target. SSH tunnel is the client.
            // The following is SSH tunneling. If it is not SOLIDER type, InstallSsh is unnecessary.
            // We should permit the case that ssh is installed, because maybe the SSH is installed.
            // But it can not be stopped, so ssh tunnel can not be uninstalled and can not run again.
            // Because ssh tunneling and ssh installation tasks may happen at the same time,
            // we should lock or inter-locked for installing ssh.

            if (isSuccessful)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SetupSshTunnel() begin");
                }

                isSuccessful = SetupSshTunnel();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SetupSshTunnel() end");
                }
            }

            if (isSuccessful)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("CreateActivityResultData() start");
                }

                // Code 0 marks success; the slot is deliberately kept here and is released later
                // by the disconnect task.
                CreateActivityResultData(m_targetIPList[0], 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("CreateActivityResultData() end");
                }
            }
            else
            {
                // Reached when the server was unavailable or the tunnel failed; in both cases the
                // failure result is already recorded.
                DecreaseTaskNumber();
            }

            // Builds the reply from whatever CreateActivityResultData recorded: 0, 999 or 201.
            return GenerateTaskResult();
        }

        /// <summary>
        /// Get max remote control task number.
        /// </summary>
        private static int GetMaxRemoteControlTaskNumber()
        {
            // Evaluated only once, through the static field initializer of maxTaskNumberAllowed.
            return ApplianceConfig.Instance.SOLIDERMaxThreads;
        }

        /// <summary>
        /// Check if max task number is reached.
        /// </summary>
        /// <returns>If max task number is reached</returns>
        private bool IsMaxTaskNumberReached()
        {
            // The test and the increment happen under one lock, so two threads cannot both take
            // the last slot. Example with a limit of 2: at a count of 1 the count becomes 2 and
            // false is returned; the next call sees 2 >= 2 and returns true without incrementing,
            // so a refused caller holds no slot and must not release one.
            lock (lockTaskNumber)
            {
                bool isMaxReached = false;
                if (taskNumber >= maxTaskNumberAllowed)
                {
                    isMaxReached = true;
                }
                else
                {
                    ++taskNumber;
                }
                return isMaxReached;
            }
        }

        /// <summary>
        /// Decrease task number.
        /// </summary>
        public static void DecreaseTaskNumber()
        {
            // Public and static so RCDisconnectGenericTask can release the slot taken by a
            // successful connect.
            lock (lockTaskNumber)
            {
                // Bounded below, so a disconnect after a connect that already gave back its
                // slot does not allow extra tasks.
                if (taskNumber > 0)
                {
                    --taskNumber;
                }
            }
        }


        /// <summary>
        /// To override the base class's ParseParameter method
        /// </summary>
        /// <param name="taskParameter">Hashtable to hold the task parameters. Read task parameters from this Hashtable object.</param>

        protected override void ParseParameter(Hashtable taskParameter)
        {
            // Should call the base class method first to read the base class's parameters.
            base.ParseParameter(taskParameter);

            // Read without a default, unlike the optional keys below, which pass "".
            ParseParameter(taskParameter, KEY_REMOTECONTROL_TASKID, ref m_RemoteControlTaskId);

            if (m_strRCType == RC_TYPE_REMOTE_DESKTOP)
            {
                ParseParameter(taskParameter, KEY_SSH_PWD, ref m_sshPassword);
            }

            // For "GenericVNC" both second-forward values are optional; if either is missing,
            // plink gets a single forward.
            if (m_strRCType == "GenericVNC")
            {
                ParseParameter(taskParameter, KEY_REMOTE_PORT2, ref m_RemotePort2, "" );
                ParseParameter(taskParameter, KEY_HOST_PORT2, ref m_HostPort2, "" );
            }

            // For "SOLIDER", RemotePort2 has no default while HostPort2 falls back to "16994", so
            // the second forward is used whenever RemotePort2 is non-empty.
            if (m_strRCType == "SOLIDER")
            {
                ParseParameter(taskParameter, KEY_IDER_TYPE, ref m_IDERType);
                ParseParameter(taskParameter, KEY_IDER_IMAGETYPE, ref m_IDERImageType, "");
                ParseParameter(taskParameter, KEY_IDER_FLOPPY_DRIVE, ref m_IDERFloppyDrive, "");
                ParseParameter(taskParameter, KEY_IDER_FLOPPY_IMAGE, ref m_IDERFloppyImage, "" );
                ParseParameter(taskParameter, KEY_IDER_CDROM_DRIVE, ref m_IDERCDROMDrive, "" );
                ParseParameter(taskParameter, KEY_IDER_CDROM_IMAGE, ref m_IDERCDROMImage, "" );
                ParseParameter(taskParameter, KEY_REMOTE_PORT2, ref m_RemotePort2);
                ParseParameter(taskParameter, KEY_HOST_PORT2, ref m_HostPort2, "16994");
            }

            // Indexing element 0 fails on an empty target list, which aborts parsing and reaches
            // the slot release in Execute.
            m_targetHostname = m_targetIPList[0];

        }

        /// <summary>
        /// Actual method to do the installation.
        /// </summary>      
        private bool InstallSsh()
        {
            // Returns true either when the package is already registered or when the installer's
            // registry key appears within the polling window; on failure it records code 201 and
            // returns false instead of throwing.
            bool isSuccessful = false;
            string installerName = "";

            lock (lockIsOpenSshInstalled)
            {
                try
                {
                    // Check if ssh already installed by checking the HKEY_LOCAL_MACHINE\SOFTWARE\Branovik Technologies\OpenSshPack
 
                    RegistryKey localKey = Registry.LocalMachine;
                    // The presence of this registry key is the only test for "installed"; when it
                    // already exists, nothing is downloaded and the method reports success at
                    // once.
                    if (localKey.OpenSubKey(SSHRegKey) == null)
                    {
                        // Download
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug(@"HKEY_LOCAL_MACHINE\SOFTWARE\Branovik Technologies\OpenSshPack does not exist, will download ssh and install it");
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("Starting to download SSH installer");
                        }

                        // Every listed file is downloaded, and the last name containing "ssh" in
                        // any letter case is taken as the installer; if no name matches,
                        // installerName stays "" and the path below ends in a backslash.
                        for (int i = 0; i < m_FileList.Count; i++)
                        {
                            ExeFile fileInfo = (ExeFile)m_FileList[i];
                            if (fileInfo.Name.ToLower().Contains("ssh"))
                                installerName = fileInfo.Name;

                            DownloadFile(m_downloadURI, fileInfo.Name, fileInfo.Digest);
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SSH installer Downloading is completed");
                        }

                        // Run SSH server installer and wait for it to be finished.

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("Starting to run SSH installer");
                        }

                        // Get SSH installer directory
                        DirectoryInfo thisDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                        DirectoryInfo parentDir = thisDir.Parent;
                        // The installer is started from the AgentCacheDirectory folder beside the
                        // agent's base directory, one level above it.
                        string SSHInstallerDir = parentDir.FullName + @"\" +
                                    Keys.AgentCacheDirectory;

                        string SSHInstallerPath = SSHInstallerDir + @"\" + installerName;

                        ProcessStartInfo psi =
                            new ProcessStartInfo();

                        psi.UseShellExecute = true;
                        psi.CreateNoWindow = true;
        
                        psi.FileName = SSHInstallerPath;
                        psi.Arguments = "/S";

                        // Process.Start does not wait for the installer to finish, so completion
                        // is detected by polling the registry below.
                        System.Diagnostics.Process.Start(psi);

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("SSH installer: {0} has been run.", psi.FileName);
                            Logger.Debug("Checking if SSH installation is finished");
                        }

                        //try for 20 seconds at the most. Note: Once the agent is uninstalled because this thread is dead, so don't try more than 20 seconds
                        int retry;
                        // At most 20 checks with a 1 s pause between them and none after the last,
                        // about 19 s in all; the loop also ends early once the agent status
                        // becomes Uninstalling.
                        for (retry = 0; (retry < 20) && (StatusMachine.Instance.Status != AgentStatus.Uninstalling); retry++)
                        {
                            if (localKey.OpenSubKey(SSHRegKey) != null) break;
                            if (retry != 19) Thread.Sleep(1000);
                        }

                        // retry reaches 20 only when every check failed; if the loop stopped
                        // because of Uninstalling, retry is below 20 and execution continues to
                        // the success path.
                        if (retry == 20) 
                            throw new Exception();

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("SSH installation is finished.");
                        }
                    }

                    isSuccessful = true;

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("SSH installation is completed successfully.");
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("InstallSsh() failed with exception: " + e.Message);
                    }

                    // Every failure in this block, including the timeout above, ends here with
                    // code 201 and a false return.
                    CreateActivityResultData(m_targetIPList[0], 201, NLocalMsg.Get_Exception_String("AG_ERR_SOLE_002", 0));
                }
            }

            return isSuccessful;
        }

        /// <summary>
        /// Quotes one argument for the Windows command line, where backslashes are literal unless
        /// they precede a double quote. A non-empty value with no whitespace or quote is returned
        /// as it is; null and "" become a pair of quotes. Example: a"b becomes "a\"b", and a b\
        /// becomes "a b\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Treating null as "" makes a missing value produce an explicit empty argument ("")
            // instead of dropping out of the command line.
            if (value == null)
            {
                value = "";
            }
            if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
            {
                return value;
            }
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are counted rather than written, because how many are emitted
                // depends on the character that follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, each pending backslash is doubled so it stays literal, and
                    // one more escapes the quote: x\"y with one pending backslash emits three
                    // backslashes and then the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes followed by any other character are literal and are copied
                    // unchanged.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // Trailing backslashes are doubled so the closing quote added next is not read as
            // escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Runs when plink exits, because SetupSshTunnel sets EnableRaisingEvents; the .NET runtime
        /// raises Exited on a thread-pool thread, and this handler only logs.
        /// </summary>
        private void SSHProcess_Exited(object sender, System.EventArgs e)
        {
            try
            {
                Logger.Info("SetupSshTunnel:Exit event received ...");

            }
            catch (Exception ex)
            {
                Logger.Error("SetupSshTunnel:Process eventHandler got exception.", ex);
            }
        }

        /// <summary>
        /// Actual method to process ssh tunneling
        /// </summary>        
        private bool SetupSshTunnel()
        {
            // Returns true only once plink is still running after one second and its id has been
            // written to the registry; any failure records code 201 and returns false, and Execute
            // then releases the slot.
            bool isSuccessful = false;
            string privatekeyPath = "";

            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SetupSshTunnel: Waiting for mutex");
                }

                // Blocks until no other thread of this process is setting up a tunnel, because the
                // plink copy and the registry write are shared between tunnels; the finally block
                // releases the mutex on every path.
                fileMutex.WaitOne();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SetupSshTunnel: Enter the mutex");
                }
       

                DirectoryInfo thisDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo parentDir = thisDir.Parent;
                string sCurrentDirectory = parentDir.FullName;
                // plink and the key files live in a CONFIG_SECTION folder under the USERPROFILE of
                // the account running the agent; the disconnect task builds the same folder to
                // delete the key file.
                string workingDir = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), CONFIG_SECTION);

                if (!Directory.Exists(workingDir))
                {
                    Directory.CreateDirectory(workingDir);
                }


                // Copy plink.exe to userprofile directory.
                try
                {
                    // plink is copied only when it is absent, so an existing copy is kept as it
                    // is; a failed copy is only logged, and the missing executable then makes
                    // Process.Start fail.
                    if (!File.Exists(workingDir + @"\plink.exe"))
                    {

                        File.Copy(sCurrentDirectory + @"\" + Keys.AgentCacheDirectory + @"\plink.exe", workingDir + @"\plink.exe", true);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Failed to copy plink file. " + e.Message);
                    }
                }

                // One key file per task id, written before plink starts and deleted by the
                // disconnect task using the same name.
                privatekeyPath = workingDir + @"\PrivateKey." + m_RemoteControlTaskId;
                // File.CreateText overwrites an existing file with the same task id.
                StreamWriter sw = File.CreateText(privatekeyPath);
                // Bare LF line endings are turned into CRLF only when the key has no CR at all,
                // and a final CRLF is added if the text lacks one: "a\nb" becomes "a\r\nb\r\n",
                // while text that already uses CRLF is written unchanged.
                if (m_strPrivateKey.IndexOf('\r') < 0)
                {
                    m_strPrivateKey = m_strPrivateKey.Replace("\n", "\r\n");
                    if (!m_strPrivateKey.EndsWith("\r") && !m_strPrivateKey.EndsWith("\n"))
                    {
                        m_strPrivateKey += "\r\n";
                    }
                }
                sw.Write(m_strPrivateKey);
                sw.Close();

                ProcessStartInfo psi =
                    new ProcessStartInfo();
                psi.WorkingDirectory = workingDir;
                // UseShellExecute must be false for RedirectStandardInput, which the host-key
                // answer written below needs.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                psi.FileName = Path.Combine(workingDir, "plink.exe");
                psi.ErrorDialog = false;
                psi.RedirectStandardInput = true;

                // Three command shapes are built: with both second ports, two -R forwards
                // authenticated by the key file; with a key that starts "PuTTY-User-Key", one
                // forward using the key file; otherwise one forward using -pw. The key file is
                // passed as a relative name and is found through WorkingDirectory. Each -R value
                // reads remote port, target host, host port, and -N asks plink for no remote
                // command.
                if (!string.IsNullOrEmpty(m_RemotePort2) && !string.IsNullOrEmpty(m_HostPort2))
                {
                    psi.Arguments = string.Format("-C -N -i {0} -R {1} -R {2} {3}",
                        QuoteArgument("PrivateKey." + m_RemoteControlTaskId),
                        QuoteArgument(m_strRemotePort + ":" + m_targetHostname + ":" + m_strHostPort),
                        QuoteArgument(m_RemotePort2 + ":" + m_targetHostname + ":" + m_HostPort2),
                        QuoteArgument(m_strSSHServerUserName + "@" + m_strSSHServerIP));
                }
                else if (m_strPrivateKey.StartsWith("PuTTY-User-Key")) 
                {
                    psi.Arguments = string.Format("-C -N -i {0} -R {1} {2}",
                        QuoteArgument("PrivateKey." + m_RemoteControlTaskId),
                        QuoteArgument(m_strRemotePort + ":" + m_targetHostname + ":" + m_strHostPort),
                        QuoteArgument(m_strSSHServerUserName + "@" + m_strSSHServerIP));
                }
                else
                {
                    psi.Arguments = string.Format("-C -N -pw {0} -R {1} {2}",
                        QuoteArgument(m_sshPassword),
                        QuoteArgument(m_strRemotePort + ":" + m_targetHostname + ":" + m_strHostPort),
                        QuoteArgument(m_strSSHServerUserName + "@" + m_strSSHServerIP));
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Starting ssh tunnel...");

                    Logger.Debug("psi.FileName: " + psi.FileName);
                    string strOutputArguments = psi.Arguments;
                    // The quoted form of the SSH password is replaced before the bare form because
                    // quoting can change the text: for a"b the argument holds "a\"b", which does
                    // not contain a"b, so only the first replacement catches it.
                    if (!string.IsNullOrEmpty(m_password))
                    {
                        strOutputArguments = strOutputArguments.Replace(m_password, "somepassword");
                    }
                    if (!string.IsNullOrEmpty(m_sshPassword))
                    {
                        strOutputArguments = strOutputArguments.Replace(QuoteArgument(m_sshPassword), "somepassword");
                        strOutputArguments = strOutputArguments.Replace(m_sshPassword, "somepassword");
                    }
                    Logger.Debug("psi.Arguments: " + strOutputArguments);
                }

                Process rcProc = Process.Start(psi);

                rcProc.EnableRaisingEvents = true;
                rcProc.Exited += new EventHandler(this.SSHProcess_Exited);

                if (rcProc == null)
                {
                    throw new GenericException("Process.Start() " + NLocalMsg.Get_Exception_String("AG_ERR_CMN_014", 3));
                }

                // Accept the server's host key if the SSH client asks for it
                rcProc.StandardInput.WriteLine("y");
                // Closing stdin sends end of input after the single "y", so plink cannot wait for
                // further answers.
                rcProc.StandardInput.Close();

                // Wait for a while so that SSH client can check if the Private Key it uses is valid by username and password
                // If Private Key is not valid, an warning will pop up from user's windows. No data will be sent.
                Thread.Sleep(1000);

                // Only an exit within this one-second window counts as failure; plink ending later
                // is only logged by SSHProcess_Exited.
                if (rcProc.HasExited)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_038", 0));
                }

                // Record the sshd process id to registry

                RegistryKey rootKey = Registry.LocalMachine;
                // CreateSubKey opens the host's subkey or creates it; writing under HKLM needs an
                // account with that access.
                RegistryKey subKey = rootKey.CreateSubKey(SSHProcessKey + @"\" + m_targetHostname);

                // Stored as an integer so KillSshTunnel can convert it back and end this plink
                // process.
                subKey.SetValue("SshProcessId", rcProc.Id);

                isSuccessful = true;

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SSH tunnel is established successfully.");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("SetupSshTunnel() failed with exception: " + e.Message);
                }

                CreateActivityResultData(m_targetIPList[0], 201, NLocalMsg.Get_Exception_String("AG_ERR_SOLE_003", 0));
            }
            finally
            {
                fileMutex.ReleaseMutex();

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("SetupSshTunnel: Release the mutex");
                }
            }

            return isSuccessful;
        }
    }
}
