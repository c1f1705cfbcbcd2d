/*
 * Prepares the uninstall script-logic step: the needed files are fetched and an INI file that
 * names the task and lists the files is written for the stub. It reads no parameters beyond the
 * base class. DoBeforeLaunch downloads each listed file except those containing "OpenSsh" and then
 * calls the base class; CreateStubConfig calls the base class, replaces the INI file in the
 * m_uniqueID folder, and writes the "UnInstScriptLogic" task name and the unique id.
 */
using System;
using System.IO;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCUnInstScriptLogicTask.
    /// </summary>
    class RCUnInstScriptLogicTask : RemoteControlTask
    {
        protected override void ParseParameter(Hashtable taskParameter)
        {
            // Should call the base class method first to read the base class's parameters.
            base.ParseParameter(taskParameter);
        }

        protected override void DoBeforeLaunch()
        {
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                // Case-sensitive match; skipped files are not downloaded but are still listed in
                // the INI file below.
                if (fileInfo.Name.Contains("OpenSsh"))
                {
                    continue;
                }

                DownloadFile(m_downloadURI, fileInfo.Name, fileInfo.Digest);
            }
            base.DoBeforeLaunch();
        }

        protected override void CreateStubConfig(string strFile)
        {

            base.CreateStubConfig(strFile);

            string dir = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            // Create directory if not exist
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string strCompletePath = dir + @"\" + strFile;
            // Deleting first, which does not throw if the file is missing, keeps no values from an
            // earlier run.
            File.Delete(strCompletePath);
            INIFileHelper iniFileHelper = new INIFileHelper(strCompletePath);

            iniFileHelper.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "UnInstScriptLogic");

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);

            // The keys are numbered from 1 across the whole list, skipped names included: for [a,
            // OpenSshX, b] the file gets FileName1=a, FileName2=OpenSshX and FileName3=b.
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                string key = "FileName" + Convert.ToString(i + 1);
                iniFileHelper.WriteValue(CONFIG_SECTION, key, fileInfo.Name);
            }
        }
    }
}
