/*
 * Prepares an unattended disconnect: it reads the UnInstallAgent flag, fetches the needed files,
 * and writes the INI file that the launched stub reads. DoBeforeLaunch downloads each listed file
 * except those whose name contains "OpenSsh" and then calls the base class. CreateStubConfig calls
 * the base class first, then replaces the INI file in the m_uniqueID folder with the
 * "DisconnectUnattended" task name, the type, the SSH server and the ids.
 */
using System;
using System.IO;
using System.Collections;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

using Microsoft.Win32;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCDisconnectUnattendedTask.
    /// </summary>
    class RCDisconnectUnattendedTask : RemoteControlTask
    {
        /// <summary>
        /// Holds the text of the parameter, "False" when it is absent, not a parsed bool.
        /// </summary>
        private string m_strUnInstallAgent = "False";

        protected override void ParseParameter(Hashtable taskParameter)
        {
            // Should call the base class method first to read the base class's parameters.
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, "UnInstallAgent", ref m_strUnInstallAgent, "False");

        }

        protected override void DoBeforeLaunch()
        {
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                // A case-sensitive match; such files are logged and skipped, and every other file
                // is downloaded before the base preparation runs.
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
            base.DoBeforeLaunch();
        }

        protected override void CreateStubConfig(string strFile)
        {

            base.CreateStubConfig(strFile);

            // BaseDirectory plus the unique id with no separator added, the same folder layout the
            // other unattended tasks use.
            string dir = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            // Create directory if not exist
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string strCompletePath = dir + @"\" + strFile;
            // File.Delete is a no-op for a missing file, so the INI file is always written from
            // scratch.
            File.Delete(strCompletePath);
            INIFileHelper iniFileHelper = new INIFileHelper(strCompletePath);

            iniFileHelper.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "DisconnectUnattended");
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTYPE, m_strRCType);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_SSHSERVERIP, m_strSSHServerIP);
            iniFileHelper.WriteValue(CONFIG_SECTION, "RemoteControlTaskId", m_strTaskId);
            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);

        }
    }
}
