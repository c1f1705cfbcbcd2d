// Stand-in for the remote control helper program that the remote control module's unattended and script-logic tasks
// download and start with the name of the INI file they wrote (the real program sets up the
// remote control session or runs the script-logic install). This one reads the [RemoteControl]
// section of that INI, checks that the FileNameN files it lists are in its folder and writes
// what it read to <ini>.read and to standard output. It opens no session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RCStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string ini = args.Length > 0 ? args[0] : "";
            if (!File.Exists(ini))
            {
                Console.Error.WriteLine("RCStub: no configuration file [{0}]", ini);
                return 1;
            }
            List<string> read = new List<string>();
            bool inSection = false;
            foreach (string line in File.ReadAllLines(ini).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                    inSection = string.Equals(line, "[RemoteControl]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.Contains("="))
                    read.Add(line);
            }
            foreach (string file in read.Where(l => l.StartsWith("FileName", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(l.IndexOf('=') + 1)).ToList())
                read.Add((File.Exists(file) ? "present: " : "missing: ") + file);
            File.WriteAllLines(ini + ".read", read);
            foreach (string line in read)
                Console.WriteLine("RCStub: " + line);
            return 0;
        }
    }
}
