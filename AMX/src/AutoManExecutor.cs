/*
 * Turns the AMX command-line arguments into the settings for one policy run. GetParameters is the
 * entry point. ValidateParameters rejects short argument lists and hands the rest to CommandLine,
 * whose constructor parses the flags and decrypts the password inside the config string.
 * ProcessCommandLine then copies each recognised flag into a public property and checks that the
 * required ones are present. The parsed CommandLine is kept in a field between these steps, so
 * ProcessCommandLine only works after ValidateParameters has set it.
 */
using System.Text;
using AutomationManager.Common;
using AutomationManager.Engine;
using AutomationManager.Engine.Common.Configuration;
using AutomationManager.Engine.Common.Execution;
using AutomationManager.Engine.Common.Results;
using AutomationManager.Logging;
using System;

namespace AMX
{
    internal class AutoManExecutor
    {
        private readonly Log _log = new Log("STARTUP_ARGS_LOGGER");
        private CommandLine _commandLine;
        public string Config { get; set; }
        public string StartParameters { get; set; }
        public Guid PolicyId { get; set; }
        public Guid PolicyInstanceId { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Returns true only when the policy id, policy instance id and config were all read; on
        /// false the usage text has already been written to the console.
        /// </summary>
        public bool GetParameters(string[] args)
        {
            if (ValidateParameters(args))
                return true;
            PrintUsage();
            return false;
        }

        private bool ProcessCommandLine()
        {
            var result = false;
            try
            {
                foreach (var key in _commandLine.Parameters.Keys)
                {
                    // CommandLine keeps its parameters in a StringDictionary, which stores keys in
                    // lower case, so upper-casing here lets "-P" and "-p" reach the same case;
                    // keys that match no case are ignored.
                    var keyUpper = ((string) key).ToUpperInvariant();
                    switch (keyUpper)
                    {
                        case "C":
                            Config = _commandLine[(string) key];
                            // result is set only by -c and -p, but the check after the loop also
                            // demands a non-empty instance id and config.
                            result = true;
                            break;

                        case "D":
                            Domain = _commandLine[(string) key];
                            break;

                        case "I":
                            // Guid.Parse throws on a malformed value, and the catch below then
                            // ends the loop, so keys not yet visited stay unset.
                            PolicyInstanceId = Guid.Parse(_commandLine[(string) key]);
                            break;

                        case "P":
                            PolicyId = Guid.Parse(_commandLine[(string) key]);
                            result = true;
                            break;

                        case "S":
                            // The start parameters arrive as the base64 of their UTF-8 bytes.
                            StartParameters = Encoding.UTF8.GetString(Convert.FromBase64String(_commandLine[(string) key]));
                            break;

                        case "U":
                            UserName = _commandLine[(string) key];
                            break;

                        case "W":
                            Password = _commandLine[(string) key];
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; the check below still runs on whatever was set
                // before the exception.
                _log.Error($"Wrong arguments provided, exception: {ex}");
            }

            // Example: "-p <guid> -c <config>" without -i sets result to true but leaves
            // PolicyInstanceId as Guid.Empty, so false is returned.
            if (result && PolicyId != Guid.Empty && !string.IsNullOrEmpty(Config) && PolicyInstanceId != Guid.Empty)
                return true;

            _log.Info("Invalid parameters, must have PolicyID, PolicyInstanceID, Config");
            return false;
        }

        private bool ValidateParameters(string[] args)
        {
            // An array of three or fewer elements is rejected before any parsing; note that a flag
            // and its value count as two elements.
            if (args == null || args.Length <= 3)
            {
                _log.Error("Invalid number of parameters, must have PolicyID, PolicyInstanceID, Config");
                return false;
            }

            try
            {
                // A config that does not decrypt makes CommandLine throw ArgumentException.
                _commandLine = new CommandLine(args);
            }
            catch (ArgumentException ex)
            {
                _log.Error($"Wrong arguments provided, exception: {ex}");
                return false;
            }
            // Only reached when the CommandLine constructor did not throw, so _commandLine is set
            // here.
            return ProcessCommandLine();
        }

        /// <summary>
        /// Writes the flag list and an example invocation to standard output; reached only when
        /// validation fails.
        /// </summary>
        private void PrintUsage()
        {
            Console.WriteLine(String.Empty);
            Console.WriteLine("******************************************************************************");
            Console.WriteLine("  Usage: amx -p <PolicyId: identifier to retrieve amp file>");
            Console.WriteLine("        -i <InstanceId: identifier for this run of the policy >");            
            Console.WriteLine("        -c <Config String: base64 string with dataprovider configuration>");           
            Console.WriteLine("        -u <UserName: if impersonating>");
            Console.WriteLine("        -d <Domain Name: if impersonating>");
            Console.WriteLine("        -w <Password: if impersonating>");
            Console.WriteLine("        -s <StartParameters: <parameter>stuff</parameters> >");
            Console.WriteLine(String.Empty);
            Console.WriteLine(" *** Examples : ***");
            Console.WriteLine(" amx -p d512640c-57b6-4c09-b140-0ea4ab20e1a8 -i e662640c-57b6-4c09-b140-0ea4ab20e1a8 -s aHR0cHM6Ly9kZW1vLmV4YW1wbGV8dXNlckBkZW1vLmV4YW1wbGV8Y0dGemN3PT0=");           
            Console.WriteLine(String.Empty);
            Console.WriteLine("*******************************************************************************");
            Console.WriteLine(String.Empty);
        }
    }
}
