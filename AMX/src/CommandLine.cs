using System;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;
using AutomationManager.Common.Utils;
using AutomationManager.Logging;

namespace AMX
{
    public class CommandLine
    {
        private static readonly Log log = new Log("STARTUP_ARGS_LOGGER");
        public StringDictionary Parameters;

        /// <summary>
        /// Each option is "-name value" or a bare "-name", which is stored as "true". The first
        /// value for a name wins, and later duplicates are dropped. A value with no preceding
        /// option is ignored.
        /// </summary>
        public CommandLine(string[] Args)
        {
            log.Trace("Parsing command line...");
            Parameters = new StringDictionary();
            Regex Splitter = new Regex(@"^-",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Param = null;
            string[] Parts;

            // Valid parameters in arg list can be: 
            // -param
            // -param #### (notice the space, can use as many space as you like)

            foreach (string Txt in Args)
            {
                // Look for new parameters (-)
                // If we find a new one the current one is done
                Parts = Splitter.Split(Txt, 3);
                switch (Parts.Length)
                {
                        // Found a non-parameter, so if Param is not null,
                        // then it must the parameter value of a -param #### command
                    case 1:
                        if (Param != null)
                        {
                            // The config value is decrypted only for the lower-case "c" key, and
                            // only when it is followed by a separate value.
                            if (!Parameters.ContainsKey(Param))
                            {
                                Parts[0] =
                                    Remover.Replace(Parts[0], "$1");
                                // If this is the config string, decrypt the password.
                                if (Param == "c")
                                    Parts[0] = DecryptPasswordConfiData(Parts[0]);
                                Parameters.Add(Param, Parts[0]);
                            }
                            Param = null;
                        }
                        // Otherwise, ignore (unnamed parameter)
                        break;

                        // Found a new parameter, check previous one to find out what to with it
                    case 2:
                        // Previous parameter is now determined, but store it
                        if (Param != null)
                        {
                            // A previous option that never got a value becomes a flag with the
                            // value "true".
                            if (!Parameters.ContainsKey(Param))
                                Parameters.Add(Param, "true");
                        }

                        // Start with new parameter
                        Param = Parts[1];
                        break;

                        // Parameter with argument
                        // we're done already
                    case 3:
                        // Previous parameter is now determined, but store it
                        if (Param != null)
                        {
                            // The three-part case is handled the same way as a new option, but the
                            // value is taken from the same token.
                            if (!Parameters.ContainsKey(Param))
                                Parameters.Add(Param, "true");
                        }

                        Param = Parts[1];
                        // store the associated argument as well.
                        if (!Parameters.ContainsKey(Param))
                        {
                            Parts[2] = Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Param, Parts[2]);
                        }
                        Param = null;
                        break;
                }
            }
            // In case last argument on list was a parameter...
            if (Param != null)
            {
                if (!Parameters.ContainsKey(Param))
                    Parameters.Add(Param, "true");
            }
        }

        /// <summary>
        /// Decodes the config, which is base64 text of pipe-separated fields with the password
        /// third, and replaces that field with the decrypted password re-encoded in base64. It then
        /// base64-encodes the whole string again, so callers see the same outer format.
        /// </summary>
        private string DecryptPasswordConfiData(string rawConfigData)
        {
            try
            {
                // parse out the password portion of the config.
                // config is in format:  ("client|username|password|domain|service|urlsegment")
                var decodedBase64ConfigString = Encoding.ASCII.GetString(Convert.FromBase64String(rawConfigData));
                // A config with fewer than three fields throws here and ends up as the
                // ArgumentException below.
                var decodedBase64ConfigStringArray = decodedBase64ConfigString.Split('|');
                // decrypt the password with which ever encryption type is available in the decrypt method.
                var decryptedPassword = EncryptUtil.DecryptAMXStart(Encoding.ASCII.GetString(Convert.FromBase64String(decodedBase64ConfigStringArray[2])), Encoding.UTF8);
                // insert the newly decrypted password into the array
                decodedBase64ConfigStringArray[2] = Convert.ToBase64String(Encoding.UTF8.GetBytes(decryptedPassword));
                // build back the config string
                var cleanedConfigString = string.Join("|", decodedBase64ConfigStringArray);
                // encode back base 64.
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(cleanedConfigString));
            }
            catch (Exception)
            {
                // The original exception is dropped so that no part of the config or password
                // appears in the message.
                throw new ArgumentException("Dravovik configuration string failed to decrypt.");
            }
        }

        public string this[string Param] => Parameters[Param];
    }
}
