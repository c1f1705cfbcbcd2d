using System;
using System.Collections.Generic;
using System.IO;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Writes values into an INI file ([section] and key=value lines), creating the file, the
    /// section or the key as needed and replacing a key's earlier value.
    /// </summary>
    public class INIFileHelper
    {
        private readonly string _path;

        public INIFileHelper(string path)
        {
            _path = path;
        }

        public void WriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            string entry = key + "=" + value;
            int start = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            else
            {
                int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
                if (end < 0)
                    end = lines.Count;
                int at = lines.FindIndex(start + 1, end - start - 1,
                    l => string.Equals(l.Split('=')[0].Trim(), key, StringComparison.OrdinalIgnoreCase));
                if (at < 0)
                    lines.Insert(end, entry);
                else
                    lines[at] = entry;
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
