using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.network;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// A file of a task: its name at the download source and its digest (hex MD5, SHA-1 or
    /// SHA-256, told apart by length).
    /// </summary>
    class ExeFile
    {
        public string Name;
        public string Digest;
    }

    /// <summary>
    /// Runs the agent's remote control tasks: taskType is the task's class name
    /// (RCConnectGenericTask, RCDisconnectGenericTask, RCConnectUnattendedTask,
    /// RCDisconnectUnattendedTask, RCInstScriptLogicTask, RCUnInstScriptLogicTask).
    /// </summary>
    public static class RemoteExecution
    {
        public static T_RemoteExecutionTaskResult Execute(string taskType, Hashtable taskParameter)
        {
            Type type = typeof(RemoteExecution).Assembly.GetType(typeof(RemoteExecution).Namespace + "." + taskType);
            if (type == null || !typeof(RemoteControlTask).IsAssignableFrom(type) || type.IsAbstract)
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_015", 2) + taskType);
            return ((RemoteControlTask)Activator.CreateInstance(type, true)).Execute(taskParameter);
        }
    }

    /// <summary>
    /// Base of the remote control tasks. Execute reads the parameters, lets the task fetch its
    /// files (DoBeforeLaunch), write the INI configuration of the helper program, which is the
    /// task's first file (CreateStubConfig), and starts that program with the INI's name. Each
    /// task reports one activity for its first target.
    /// </summary>
    abstract class RemoteControlTask
    {
        protected const string CONFIG_SECTION = "RemoteControl";
        protected const string CONFIG_RCVERSION = "RCVersion";
        protected const string CONFIG_RCVERVALUE = "1.0";
        protected const string KEY_UNIQUEID = "UniqueID";
        protected const string KEY_RCTCONNECT_REMOTECONTROLTASK = "RemoteControlTask";
        protected const string KEY_RCTCONNECT_REMOTECONTROLTYPE = "RCType";
        protected const string KEY_RCTCONNECT_SSHSERVERIP = "SSHServerIP";
        protected const string KEY_RCTCONNECT_SSHUSERNAME = "SSHServerUserName";
        protected const string KEY_RCTCONNECT_TARGETIP = "TargetIP";
        protected const string KEY_RCTCONNECT_REMOTEPORT = "RemotePort";
        protected const string KEY_RCTCONNECT_REMOTEPORT2 = "RemotePort2";
        protected const string KEY_RCTCONNECT_HOSTPORT = "HostPort";
        protected const string KEY_RCTCONNECT_HOSTPORT2 = "HostPort2";
        protected const string RC_TYPE_REMOTE_DESKTOP = "RemoteDesktop";

        // Waits of the availability check and of the helper program's start, in ms.
        private const int ServerTestTimeout = 5000;

        protected readonly IAgentLog Logger;

        protected ArrayList m_FileList = new ArrayList();
        protected List<string> m_targetIPList = new List<string>();
        protected string m_downloadURI = "";
        protected string m_uniqueID = "";
        protected string m_strRCType = "";
        protected string m_strSSHServerIP = "";
        protected string m_strSSHServerUserName = "";
        protected string m_strTargetIP = "";
        protected string m_strRemotePort = "";
        protected string m_strRemotePort2 = "";
        protected string m_strHostPort = "";
        protected string m_strHostPort2 = "";
        protected string m_strAskBeforeConnect = "";
        protected string m_strWarnAfterConnect = "";
        protected string m_strTaskId = "";
        protected string m_strPrivateKey = "";
        protected string m_password = "";

        private readonly List<T_ActivityResult> m_activities = new List<T_ActivityResult>();

        protected RemoteControlTask()
        {
            Logger = new AgentLog(log4net.LogManager.GetLogger(GetType()));
        }

        public virtual T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            try
            {
                ParseParameter(taskParameter);
                if (m_FileList.Count == 0)
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_001", 2) + "FileName1");
                DoBeforeLaunch();
                string program = ((ExeFile)m_FileList[0]).Name;
                string config = Path.ChangeExtension(program, ".ini");
                CreateStubConfig(config);
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(StubDirectory, program), config);
                psi.WorkingDirectory = StubDirectory;
                psi.UseShellExecute = false;
                Process.Start(psi);
                CreateActivityResultData(FirstTarget, 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
            }
            catch (InvalidParameterException e)
            {
                CreateActivityResultData(FirstTarget, 102, e.Message);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error("Execute() failed", e);
                CreateActivityResultData(FirstTarget, 201, e.Message);
            }
            return GenerateTaskResult();
        }

        private string FirstTarget
        {
            get { return m_targetIPList.Count > 0 ? m_targetIPList[0] : ""; }
        }

        /// <summary>
        /// Folder of the task's files and configuration, named as the tasks name it.
        /// </summary>
        private string StubDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory + m_uniqueID; }
        }

        protected virtual void ParseParameter(Hashtable taskParameter)
        {
            ParseParameter(taskParameter, "TargetIP", ref m_strTargetIP);
            m_targetIPList = new List<string>(m_strTargetIP.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            ParseParameter(taskParameter, "TaskId", ref m_strTaskId, "");
            ParseParameter(taskParameter, "UniqueID", ref m_uniqueID, "");
            ParseParameter(taskParameter, "RCType", ref m_strRCType, "");
            ParseParameter(taskParameter, "SSHServerIP", ref m_strSSHServerIP, "");
            ParseParameter(taskParameter, "SSHServerUserName", ref m_strSSHServerUserName, "");
            ParseParameter(taskParameter, "RemotePort", ref m_strRemotePort, "");
            ParseParameter(taskParameter, "RemotePort2", ref m_strRemotePort2, "");
            ParseParameter(taskParameter, "HostPort", ref m_strHostPort, "");
            ParseParameter(taskParameter, "HostPort2", ref m_strHostPort2, "");
            ParseParameter(taskParameter, "AskLoggedInUsersBeforeConnecting", ref m_strAskBeforeConnect, "False");
            ParseParameter(taskParameter, "WarnLoggedInUsersAfterConnecting", ref m_strWarnAfterConnect, "False");
            ParseParameter(taskParameter, "PrivateKey", ref m_strPrivateKey, "");
            ParseParameter(taskParameter, "Password", ref m_password, "");
            ParseParameter(taskParameter, "DownloadURI", ref m_downloadURI, "");
            m_FileList = new ArrayList();
            for (int i = 1; taskParameter.ContainsKey("FileName" + i); i++)
            {
                ExeFile file = new ExeFile { Name = (string)taskParameter["FileName" + i], Digest = "" };
                ParseParameter(taskParameter, "Digest" + i, ref file.Digest);
                m_FileList.Add(file);
            }
        }

        /// <summary>
        /// A parameter the task cannot do without: missing, it throws InvalidParameterException.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref string value)
        {
            if (taskParameter[key] == null)
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_001", 2) + key);
            value = taskParameter[key].ToString();
        }

        protected void ParseParameter(Hashtable taskParameter, string key, ref string value, string defaultValue)
        {
            value = taskParameter[key] == null ? defaultValue : taskParameter[key].ToString();
        }

        /// <summary>
        /// Gets what the helper program needs before it starts.
        /// </summary>
        protected virtual void DoBeforeLaunch()
        {
        }

        /// <summary>
        /// Writes the helper program's configuration file strFile.
        /// </summary>
        protected virtual void CreateStubConfig(string strFile)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("CreateStubConfig: " + Path.Combine(StubDirectory, strFile));
        }

        /// <summary>
        /// Downloads uri/name into the task's folder and checks it against digest; a file that
        /// does not match is deleted and the task fails.
        /// </summary>
        protected void DownloadFile(string uri, string name, string digest)
        {
            Directory.CreateDirectory(StubDirectory);
            string path = Path.Combine(StubDirectory, name);
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(uri.TrimEnd('/') + "/" + name, path);
            }
            string actual;
            using (HashAlgorithm hash = HashAlgorithm.Create(digest.Length == 32 ? "MD5" : digest.Length == 40 ? "SHA1" : "SHA256"))
            using (Stream stream = File.OpenRead(path))
            {
                actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            }
            if (!string.Equals(actual, digest, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_DNL_001", 2) + name);
            }
        }

        /// <summary>
        /// true when the server that the tunnel leads to (first target, host port) answers.
        /// </summary>
        protected bool TestServerAvailability()
        {
            int port;
            return int.TryParse(m_strHostPort, out port)
                && NetworkUtil.IsTcpPortOpen(FirstTarget, port, ServerTestTimeout);
        }

        protected void CreateActivityResultData(string target, int code, string message)
        {
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("Activity result: target [{0}], code [{1}], message [{2}]", target, code, message);
            m_activities.Add(new T_ActivityResult { Target = target, Code = code, Message = message });
        }

        protected T_RemoteExecutionTaskResult GenerateTaskResult()
        {
            return new T_RemoteExecutionTaskResult { TaskId = m_strTaskId, Activities = m_activities.ToArray() };
        }
    }
}
