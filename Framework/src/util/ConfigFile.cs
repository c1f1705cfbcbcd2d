using System;
using System.IO;
using Newtonsoft.Json;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// JSON files in the agent's configuration folder, where the agent keeps what its server and
    /// its own scans leave for the modules. A missing file reads as a new T.
    /// </summary>
    internal static class ConfigFile
    {
        public static string PathOf(string name)
        {
            return Path.Combine(Utility.GetConfigFolder(), name);
        }

        public static T Read<T>(string name) where T : new()
        {
            string path = PathOf(name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public static void Write<T>(string name, T value)
        {
            Directory.CreateDirectory(Utility.GetConfigFolder());
            File.WriteAllText(PathOf(name), JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
