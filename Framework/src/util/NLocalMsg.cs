using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The agent's message catalogue: texts by code (AG_ERR_*, AG_STA_*), read from
    /// NLocalMsg.txt, which ships inside this assembly as "CODE=text" lines.
    /// </summary>
    public static class NLocalMsg
    {
        private static readonly Dictionary<string, string> Messages = Load();

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> messages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("dradaria.agent.framework.util.NLocalMsg.txt"))
            using (StreamReader reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith("#"))
                        messages[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                }
            }
            return messages;
        }

        /// <summary>
        /// The text of a code; an unknown code gives the code itself. level is where the text is
        /// used (0 a whole message, 2 a message that the caller completes, 3 a part of a longer
        /// message); the catalogue holds one text per code for all levels.
        /// </summary>
        public static string Get_Exception_String(string code, int level)
        {
            string text;
            return code != null && Messages.TryGetValue(code, out text) ? text : code;
        }

        /// <summary>
        /// The text of keyAndArgs[0] with {0}, {1}... filled from the following values.
        /// </summary>
        public static string Get_Exception_String(params string[] keyAndArgs)
        {
            if (keyAndArgs == null || keyAndArgs.Length == 0)
                return "";
            string text = Get_Exception_String(keyAndArgs[0], 0);
            if (keyAndArgs.Length == 1)
                return text;
            object[] args = new object[keyAndArgs.Length - 1];
            Array.Copy(keyAndArgs, 1, args, 0, args.Length);
            return string.Format(text, args);
        }
    }
}
