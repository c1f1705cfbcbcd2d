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
    /// Summary description for RCInstScriptLogic.
    /// </summary>
    class RCInstScriptLogicTask : RemoteControlTask
    {

        private ArrayList m_OptionKey;
        private ArrayList m_OptionVal;

        /// <summary>
        /// Reads the script-logic options, given as OptionKey1/OptionVal1, OptionKey2/OptionVal2...
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            m_OptionKey = new ArrayList();
            m_OptionVal = new ArrayList();
            for (int i = 1; taskParameter.ContainsKey("OptionKey" + i); i++)
            {
                m_OptionKey.Add(taskParameter["OptionKey" + i]);
                m_OptionVal.Add(taskParameter["OptionVal" + i] ?? "");
            }
        }

        /// <summary>
        /// Overriding the DoBeforeLaunch() method of the base class.
        /// This method downloads the required files to launch the Instcript logic session
        /// the files are the rc platform package exe and autoconnect exe
        /// </summary> 
        protected override void DoBeforeLaunch()
        {
            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                // OpenSsh files are not needed by the script-logic stub, so they are skipped.
                if (fileInfo.Name.Contains("OpenSsh"))
                {
                    continue;
                }
                DownloadFile(m_downloadURI, fileInfo.Name, fileInfo.Digest);
            }
            base.DoBeforeLaunch();
        }

        /// <summary>
        /// Overriding the CreateStubConfig(string) method of the base class.
        /// This method creates the config file required to launch the remote control session for the target
        /// @param string the file name
        /// </summary> 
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
            File.Delete(strCompletePath);
            INIFileHelper iniFileHelper = new INIFileHelper(strCompletePath);

            iniFileHelper.WriteValue(CONFIG_SECTION, CONFIG_RCVERSION, CONFIG_RCVERVALUE);

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_RCTCONNECT_REMOTECONTROLTASK, "InstScriptLogic");

            iniFileHelper.WriteValue(CONFIG_SECTION, KEY_UNIQUEID, m_uniqueID);

            // Both option lists must have the same length, be set before this runs, and line up by
            // index; an empty list writes no options.
            for (int i = 0; i < m_OptionKey.Count; i++)
            {
                iniFileHelper.WriteValue(CONFIG_SECTION, m_OptionKey[i].ToString(), m_OptionVal[i].ToString());
            }

            for (int i = 0; i < m_FileList.Count; i++)
            {
                ExeFile fileInfo = (ExeFile)m_FileList[i];
                // Keys count from 1 (FileName1, FileName2, ...) and include skipped OpenSsh files,
                // so the numbers follow the full file list.
                string key = "FileName" + Convert.ToString(i + 1);
                iniFileHelper.WriteValue(CONFIG_SECTION, key, fileInfo.Name);
            }

        }

    }
}
