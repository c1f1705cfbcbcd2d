using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.ReactiveManagement;
using Newtonsoft.Json;

namespace AgentHost
{
    /// <summary>
    /// Does the agent's part for its modules: reads a task file, loads the module named in it,
    /// hands it the task and prints the result.
    ///   AgentHost.exe task.json        runs the task in its module
    ///   AgentHost.exe xmpp task.json   sends the task's parameters through ReactiveManagerXMPP
    ///   AgentHost.exe discovery task.json   scans the task's target as the discovery job does
    /// A task file: { "Module": "X.dll", "TaskID": 1, "TaskType": "...", "Parameters": {..}, "Thresholds": {"KEY": true}, "Runs": 1 }.
    /// With a TaskType, the module's public static Execute(string taskType, Hashtable parameters)
    /// runs it; without, the module's NBaseModule class does.
    /// </summary>
    public class TaskFile
    {
        public string Module { get; set; }
        public int TaskID { get; set; }
        public string TaskType { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Thresholds { get; set; } = new Dictionary<string, bool>();
        /// <summary>How many times the module runs the task, IntervalSeconds apart.</summary>
        public int Runs { get; set; } = 1;
        public int IntervalSeconds { get; set; } = 5;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: AgentHost.exe [xmpp] task.json");
                return 2;
            }
            string taskPath = args[args.Length - 1];
            TaskFile task = JsonConvert.DeserializeObject<TaskFile>(File.ReadAllText(taskPath));
            Hashtable parameters = new Hashtable();
            foreach (KeyValuePair<string, string> p in task.Parameters)
                parameters[p.Key] = p.Value;

            if (args[0] == "xmpp")
            {
                AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(Program)));
                bool sent = ReactiveManagerXMPP.Instance.XMPPSend(logger, parameters);
                Console.WriteLine("XMPPSend: {0}", sent);
                return sent ? 0 : 1;
            }

            if (args[0] == "discovery")
                return Discovery.Run(parameters);

            string modulePath = Path.IsPathRooted(task.Module) ? task.Module : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, task.Module);
            Assembly module = Assembly.LoadFrom(modulePath);
            if (!string.IsNullOrEmpty(task.TaskType))
            {
                MethodInfo execute = module.GetExportedTypes()
                    .Select(t => t.GetMethod("Execute", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(Hashtable) }, null))
                    .First(m => m != null);
                object result = execute.Invoke(null, new object[] { task.TaskType, parameters });
                Console.WriteLine(JsonConvert.SerializeObject(result, Formatting.Indented));
                return 0;
            }

            Type moduleType = module.GetExportedTypes().First(t => typeof(NBaseModule).IsAssignableFrom(t) && !t.IsAbstract);
            NBaseModule instance = (NBaseModule)Activator.CreateInstance(moduleType);
            Dictionary<string, ThresholdParams> thresholds = task.Thresholds.ToDictionary(t => t.Key, t => new ThresholdParams { Monitoringtypeon = t.Value });
            for (int run = 1; run <= task.Runs; run++)
            {
                if (run > 1)
                    System.Threading.Thread.Sleep(task.IntervalSeconds * 1000);
                DTOResponse response = instance.Execute(new DTORequest(task.TaskID, parameters, thresholds));
                Console.Write(response.dumpToString2());
            }
            return 0;
        }
    }
}
