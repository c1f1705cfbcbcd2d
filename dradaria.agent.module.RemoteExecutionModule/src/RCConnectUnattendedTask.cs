/*
 * Prepares an unattended remote-desktop connect: the type is checked, the needed files are
 * fetched, and an INI file that describes the session is written for the stub that the base class
 * launches. DoBeforeLaunch rejects every type other than remote desktop, downloads each listed
 * file except those whose name contains "OpenSsh", and then calls the base class. CreateStubConfig
 * calls the base class first, then deletes and rewrites the INI file in a folder named by
 * m_uniqueID under the agent's base directory, filling it with the SSH server, ports, target,
 * prompt settings and ids.
 */
using System;
using System.IO;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.network;
using dradaria.agent.framework.util;
using dradaria.agent.framework.logging;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCConnectUnattendedTask.
    /// </summary>
    class RCConnectUnattendedTask : RemoteControlTask
    {
        /// <summary>
        /// Overriding the DoBeforeLaunch() method of the base class.
        /// This method downloads the required files to launch the remote control session
        /// the files are the rc platform package exe and autoconnect exe
        /// </summary>
        protected override void DoBeforeLaunch()
        {
            // The comparison ignores letter case; any other type throws before anything is
            // downloaded.
            if (string.Compare(m_strRCType, RC_TYPE_REMOTE_DESKTOP, true) != 0)
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_015", 2)+m_strRCType);
            } 

            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                if (Logger.IsWarnEnabled)
                {
                    Logger.Info("File to be downloaded:" + fileInfo.Name);
                }
                // The match is case-sensitive, so a name containing "openssh" in another case is
                // still downloaded.
                if (fileInfo.Name.Contains("OpenSsh"))
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Info("File to be skipped:" + fileInfo.Name);
                    }
                }
                else
                {
                    DownloadFile(m_downloadURI, fileInfo.Name, fileInfo.Digest);
                }
            }
            // The base launch preparation runs only after every download has returned.
            base.DoBeforeLaunch();

        }

        /// <summary>
        /// Overriding the CreateStubConfig(string) method of the base class.
        /// This method creates the config file required to launch the remote control session for the target
        /// @param string the file name
        /// </summary>
        protected override void CreateStubConfig(string strFile)
        {
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("CreateStubConfig - begin");
            }

            base.CreateStubConfig(strFile);


            // The unique id is appended straight to BaseDirectory with no separator added, so the
            // folder is a child of the base directory only when BaseDirectory ends in a separator.
            string dir = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            // Create directory if not exist
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string strCompletePath = dir + @"\" + strFile;
            // File.Delete does not throw when the file is missing, so each call starts from an
            // empty INI file.
            File.Delete(strCompletePath);
            INIFileHelper iniFileHelper = new INIFileHelper(strCompletePath);

            iniFileHelper.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "ConnectUnattended");

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_SSHUSERNAME, m_strSSHServerUserName);

            // The key file name here is built from m_uniqueID, not from the remote control task id
            // that the generic connect task uses.
            string strPrivateKeyFileName = "PrivateKey." + m_uniqueID;
            iniFileHelper.WriteValue(CONFIG_SECTION, "PrivateKeyFileName", strPrivateKeyFileName);

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_SSHSERVERIP, m_strSSHServerIP);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_TARGETIP, m_strTargetIP);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTEPORT, m_strRemotePort);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTEPORT2, m_strRemotePort2);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_HOSTPORT, m_strHostPort);            
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_HOSTPORT2, m_strHostPort2);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTYPE, m_strRCType);
            iniFileHelper.WriteValue(CONFIG_SECTION, "AskLoggedInUsersBeforeConnecting", m_strAskBeforeConnect);
            iniFileHelper.WriteValue(CONFIG_SECTION, "WarnLoggedInUsersAfterConnecting", m_strWarnAfterConnect);
            // The authorization dialog timeout is always written as "10".
            iniFileHelper.WriteValue(CONFIG_SECTION, "TargetAuthorizationDialogTimeoutSeconds", "10");
            iniFileHelper.WriteValue(CONFIG_SECTION, "RemoteControlTaskId", m_strTaskId);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);

            if (Logger.IsInfoEnabled)
            {
                Logger.Info("CreateStubConfig - end");
            }

        }

    }
}
