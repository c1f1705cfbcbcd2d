using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Small helpers shared by the agent's modules.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Local time as the server expects it in results: yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The agent's configuration folder: appSetting ConfigFolder, else config beside the
        /// program.
        /// </summary>
        public static string GetConfigFolder()
        {
            return ConfigurationManager.AppSettings["ConfigFolder"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");
        }

        /// <summary>
        /// When the machine last started, local time.
        /// </summary>
        public static DateTime GetSystemStartupTime(IAgentLog logger)
        {
            try
            {
                // /proc/uptime on Linux; elsewhere the tick count (which wraps after 49 days).
                double seconds = File.Exists("/proc/uptime")
                    ? double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture)
                    : Environment.TickCount / 1000.0;
                return DateTime.Now.AddSeconds(-seconds);
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("GetSystemStartupTime failed", e);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// true for "localhost", this machine's name and any address of this machine.
        /// </summary>
        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrEmpty(host))
                return false;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                return true;
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
                return false;
            if (IPAddress.IsLoopback(address))
                return true;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.Equals(address))
                        return true;
            return false;
        }

        /// <summary>
        /// Parses a number in the given culture, then in the invariant one; NaN when neither
        /// reads it, so that it falls in no range.
        /// </summary>
        public static double LocalizedDoubleTryParse(string value, CultureInfo culture, IAgentLog logger)
        {
            double result;
            if (double.TryParse(value, NumberStyles.Float, culture, out result)
                || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;
            if (logger != null && logger.IsWarnEnabled)
                logger.WarnFormat("LocalizedDoubleTryParse: [{0}] is not a number in {1}", value, culture);
            return double.NaN;
        }
    }

    /// <summary>
    /// Regular expression helpers.
    /// </summary>
    public static class RegexCommand
    {
        /// <summary>
        /// true when pattern matches somewhere in input; a null input matches nothing.
        /// </summary>
        public static bool Search(string input, string pattern, bool ignoreCase)
        {
            if (input == null || pattern == null)
                return false;
            return System.Text.RegularExpressions.Regex.IsMatch(input, pattern,
                ignoreCase ? System.Text.RegularExpressions.RegexOptions.IgnoreCase : System.Text.RegularExpressions.RegexOptions.None);
        }
    }
}
