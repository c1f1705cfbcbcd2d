/*
 * Provides the helper logic of an asset scanner for one network target. It normalises raw OS
 * strings, strips unwanted characters, extracts quoted executable names from service command
 * lines, looks up MAC addresses with a fallback, and converts WMI time strings and DMTF numeric
 * codes into text. A group of precheck methods each test one access channel against the instance's
 * target address: WMI, remote registry, NetBIOS, SNMP, the ADMIN$ share and SSH. Those prechecks
 * read the instance fields m_ipaddr, m_wmiUserName, m_wmiPassword, snmpCfg and m_miboids, so these
 * must be set before calling. They log to a separate precheck logger and turn any exception into a
 * false result. GetExeName first tries a quick quote/slash split and falls back to ParsExe's
 * extension search, and both validate the result through IsValidfilename.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.probe;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.wmi;
using dradaria.agent.framework.AssetDiscovery;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.DirectoryServices;
using Microsoft.Win32;
using System.IO;
using System.Linq;

using log4net;

using ValteMex.Net.SNMP;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
		/// <summary>
		/// Signature for handlers notified when a scan of one target completes; the event args
		/// carry the target address and a status string.
		/// </summary>
		public delegate void NAAssetScannerCompleteHandler(NAAssetScanner ase, NAAssetScannerCompleteEventArgs args);

		public enum ADSI_ATTRIBUTES{
			NAME,
			OS,
			OS_VERSION,
			OS_SP,
			DOMAIN
		}

		/// <summary>
		/// Logging mechanism
		/// </summary>
		private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NAAssetScanner)));

        /// <summary>
        /// Separate named logger so precheck diagnostics can be enabled or filtered apart from the
        /// class logger; every precheck method writes only to this one.
        /// </summary>
        private static AgentLog precheckLogger = new AgentLog(LogManager.GetLogger("DiscoveryPrecheck"));

		/// <summary>
		/// Static, so one table is shared by every scanner instance in the process rather than held
		/// per target.
		/// </summary>
		private static Hashtable m_ADSIResults = new Hashtable();

		/// <summary>
		/// Initialised once when the type is first used, not when an instance is created.
		/// </summary>
		private static DateTime lastUpdated = DateTime.Now;

        /// <summary>
        /// Maps a raw OS banner to a friendlier release name by substring tests, returning the
        /// first match; because the checks are ordered, more specific version strings must stay
        /// above shorter ones that they contain.
        /// </summary>
        private string MappingOS(string strRaw)
        {

            // The NetWare 6.5 checks go from the highest service-pack string downward, so the bare
            // "5.70" test only catches banners that matched none of the longer ones.
            if (strRaw.Contains("Novell NetWare 5.70.05"))
            {
                return "Novell Netware 6.5 sp5";
            }
            else if (strRaw.Contains("Novell NetWare 5.70.04"))
            {
                return "Novell Netware 6.5 sp4";
            }
            else if (strRaw.Contains("Novell NetWare 5.70.03"))
            {
                return "Novell Netware 6.5 sp3";
            }
            else if (strRaw.Contains("Novell NetWare 5.70.02"))
            {
                return "Novell Netware 6.5 sp2";
            }
            else if (strRaw.Contains("Novell NetWare 5.70"))
            {
                return "Novell Netware 6.5 sp1";
            }
            // This starts a new if chain rather than continuing the else-if, but each earlier
            // branch returns, so it is only reached when no 6.5 string matched.
            if (strRaw.Contains("Novell NetWare 5.60.02"))
            {
                return "Novell Netware 6.0 sp2";
            }
            else if (strRaw.Contains("Novell NetWare 5.60.03"))
            {
                return "Novell Netware 6.0 sp3";
            }
            else if (strRaw.Contains("Novell NetWare 5.60.05"))
            {
                return "Novell Netware 6.0 sp5";
            }
            // Two banners share the same kernel version string and are told apart only by the
            // build-date text that must also appear in the raw string.
            if (strRaw.Contains("Novell NetWare 5.00.10") && strRaw.Contains("July 10, 2002"))
            {
                return "Novell Netware 5.1 sp5";
            }
            else if (strRaw.Contains("Novell NetWare 5.00.10") && strRaw.Contains("December 9, 2003"))
            {
                return "Novell Netware 5.1 sp7";
            }
            else if (strRaw.Contains("Novell NetWare 5.00.11"))
            {
                return "Novell Netware 5.1 sp8";
            }

            if (strRaw.Contains("Mac OS X"))
            {
                if (strRaw.Contains("10.4"))
                {
                    return "Apple Mac OS X v10.4 Universal binary";
                }
                else if (strRaw.Contains("10.5") && !strRaw.Contains(".10.5"))
                {
                    if (strRaw.Contains("Server"))
                    {
                        return "Apple Mac OS X v10.5 Server";
                    }
                    else
                    {
                        return "Apple Mac OS X v10.5";
                    }
                }
            }

            // Darwin kernel banners are matched by kernel version substrings; the first listed
            // version that appears anywhere in the banner wins, so adding entries requires
            // checking they are not contained in others above them.
            if (strRaw.Contains("Darwin Kernel Version"))
            {

                if (strRaw.Contains("9.0"))
                {
                    return "Mac OS X v10.5";
                }
                else if (strRaw.Contains("10.0"))
                {
                    return "Mac OS X v10.6";
                }
                else if (strRaw.Contains("10.8"))
                {
                    return "Mac OS X v10.6.8";
                }
                else if (strRaw.Contains("11.0.0"))
                {
                    return "Mac OS X v10.7";
                }
                else if (strRaw.Contains("11.4.0"))
                {
                    return "Mac OS X v10.7.4";
                }
                else if (strRaw.Contains("11.4.2"))
                {
                    return "Mac OS X v10.7.5";
                }
                else if (strRaw.Contains("12.0.0"))
                {
                    return "OS X v10.8";
                }
                else if (strRaw.Contains("12.3.0"))
                {
                    return "OS X v10.8.2";
                }
                else if (strRaw.Contains("12.4.0"))
                {
                    return "OS X v10.8.4";
                }
                else if (strRaw.Contains("12.5.0"))
                {
                    return "OS X v10.8.5";
                }
                else if (strRaw.Contains("13.0.0"))
                {
                    return "OS X v10.9";
                }
            }

            // Banners that match no rule are returned unchanged, so callers always get a non-null
            // string back for non-null input.
            return strRaw;
        }

        /// <summary>
        /// Three-state outcome for a scan engine, letting an engine that was never attempted be
        /// told apart from one that ran and failed.
        /// </summary>
        private enum NAScanEngineStatus
        {
            Untried,
            Succeeded,
            Failed
        }

        /// <summary>
        /// Filter out Non-printable charecters
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        private string FilterAscii(string strInput)
        {
            return string.Join("", strInput.Where(ch => ch > 31 && ch < 127));
        }

        /// <summary>
        /// Remove TM symbol and Registered symbol
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        private string RemoveRegisteredAndTMSymbols(string strInput)
        {
            string strOutput = "";
            foreach (char selectedChar in strInput)
            {
                // U+2122 is the trademark sign and U+00AE the registered sign; all other
                // characters, including other non-ASCII ones, are kept.
                if (selectedChar != (char)0x2122 && selectedChar != (char)0x00AE)
                {
                    strOutput += selectedChar;
                }
            }
            return strOutput;
        }


        /// <summary>
        /// Returns false, meaning the entry is a hotfix, only when the publisher matches
        /// "Microsoft" and the name contains one of the listed word pairs; for example publisher
        /// "Microsoft Corporation" with name "Security Update for Windows" gives false.
        /// </summary>
        private bool IsNotHotFix(string publisher, string strInput)
        {
            if (RegexCommand.Search(publisher, "Microsoft", true))
            {
                if (RegexCommand.Search(strInput, "Windows", true) == true && RegexCommand.Search(strInput, "HotFix", true) == true)
                {
                    return false;
                }
                else if (RegexCommand.Search(strInput, "Windows", true) == true && RegexCommand.Search(strInput, "Update", true) == true)
                {
                    return false;
                }
                else if (RegexCommand.Search(strInput, "Security", true) == true && RegexCommand.Search(strInput, "Update", true) == true)
                {
                    return false;
                }
                else if (RegexCommand.Search(strInput, "Microsoft", true) == true && RegexCommand.Search(strInput, "HotFix", true) == true)
                {
                    return false;
                }
            }

            // Any non-matching publisher, or a matching publisher whose name has none of the
            // pairs, counts as an ordinary entry.
            return true;
        }


        /// <summary>
        /// Plain holder for the settings and outcome of one TCP probe: target, port, an optional
        /// message to send, a string to look for and a quit command.
        /// </summary>
        internal class TcpDto
        {
            public IPAddress targetUri;
            public int port;
            /// <summary>
            /// Defaults to empty rather than null, while sendMsg and validatingString start as null
            /// and available starts as false.
            /// </summary>
            public string quitCommand = string.Empty;
            public string sendMsg;
            public string validatingString;
            public bool available;

            /// <summary>
            /// Only the address and port are set here; the message, validation and quit fields are
            /// left for the caller to fill.
            /// </summary>
            public TcpDto(IPAddress uri, int portNum)
            {
                targetUri = uri;
                port = portNum;
            }

        }


        /// <summary>
        /// Get exe name
        /// </summary>
        /// <param name="strFullPath"></param>
        /// <returns></returns>
        public static string GetExeName(string strFullPath, IAgentLog m_logger)
        {
            // Builds the result as a quoted file name, or an empty string when nothing valid can
            // be found.
            string strRetExe = "";
            if (string.IsNullOrEmpty(strFullPath))
            {
                return string.Empty;
            }
            // A leading quote marks a quoted path; the name is taken between the last backslash
            // and the closing quote, e.g. "\"C:\Program Files\App\app.exe\" -k" yields app.exe.
            if (strFullPath.IndexOf('\"') == 0)
            {
                // dangling quote case
                int last = strFullPath.IndexOf('\"', 1);
                // No closing quote, so the whole remaining string is treated as the quoted path.
                if (-1 == last)
                {
                    last = strFullPath.Length;
                }
                // The search runs backward from just before the closing quote, so backslashes
                // inside trailing arguments are ignored.
                int lastSlash = strFullPath.LastIndexOf('\\', last - 1);
                if (-1 == lastSlash)
                {
                    lastSlash = 0;
                }
                // Length of the name between the slash and the quote; one character or less means
                // the split failed.
                int length = last - lastSlash - 1;
                if (1 < length)
                {
                    strRetExe = strFullPath.Substring(lastSlash + 1, length);
                }
                else
                {
                    // Fallback keeps the whole quoted segment including its quotes, which then
                    // fails IsValidfilename because a quote is an invalid file name character,
                    // sending the input to ParsExe.
                    strRetExe = strFullPath.Substring(0, last + 1);
                }

                // Valid names are wrapped in quotes; otherwise the extension-based parser gets the
                // original full string.
                if (IsValidfilename(strRetExe, m_logger) == true)
                {
                    strRetExe = '\"' + strRetExe + '\"';
                }
                else
                {
                    strRetExe = ParsExe(strFullPath, m_logger);
                }
            }
            else
            {
                // Unquoted path: the name runs from after the last backslash to the first
                // following space, so "C:\Windows\system32\svchost.exe -k netsvcs" yields
                // svchost.exe.
                int lastSlash = strFullPath.LastIndexOf('\\');
                // With no backslash LastIndexOf gives -1, so the space search starts at index 0
                // and the name is taken from the start of the string.
                int space = strFullPath.IndexOf(' ', lastSlash + 1);
                if (-1 == space)
                {
                    space = strFullPath.Length;
                }
                // Arguments after a space in the file name itself would end the name early; the
                // validity check below still accepts such a cut name as it has no invalid
                // characters.
                int length = space - lastSlash - 1;
                if (1 < length)
                {
                    strRetExe = strFullPath.Substring(lastSlash + 1, length);
                }
                else
                {
                    // Too short to be a name, so the whole input is tried and, if invalid, handed
                    // to ParsExe.
                    strRetExe = strFullPath;
                }
                if (IsValidfilename(strRetExe, m_logger) == true)
                {
                    strRetExe = '\"' + strRetExe + '\"';
                }
                else
                {
                    strRetExe = ParsExe(strFullPath, m_logger);
                }
            }
            return strRetExe;
        }

        /// <summary>
        /// Check if a file name is valid
        /// </summary>
        /// <param name="filename">file name</param>
        /// <returns>true means valid</returns>
        public static bool IsValidfilename(string filename, IAgentLog m_logger)
        {
            // Null and empty names are rejected; otherwise the name is valid only if it has none
            // of the platform's invalid file name characters, which on Windows include backslash,
            // slash, colon and quotes.
            m_logger.DebugFormat("IsValidfilename filename [{0}]", filename);
            if (!string.IsNullOrEmpty(filename))
            {
                if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                {
                    m_logger.DebugFormat("filename [{0}] contains invalid chars", filename);
                    return false;
                }
            }
            else
            {
                m_logger.DebugFormat("filename [{0}] contains invalid chars", filename);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parse exe to agree with NA
        /// </summary>
        /// <param name="strFullPath"></param>
        /// <param name="m_logger"></param>
        /// <returns></returns>
        public static string ParsExe(string strFullPath, IAgentLog m_logger)
        {
            // Every failure path, including any exception thrown while slicing the string, returns
            // an empty string instead of throwing.
            try
            {
                if (!string.IsNullOrEmpty(strFullPath))
                {
                    string strServiceExe = "";
                    // All three extensions are searched case-insensitively, but .exe takes
                    // priority over .sys and .sys over .bat, using the first occurrence of the
                    // chosen extension.
                    int exeIndex = strFullPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    int sysIndex = strFullPath.IndexOf(".sys", StringComparison.OrdinalIgnoreCase);
                    int bat = strFullPath.IndexOf(".bat", StringComparison.OrdinalIgnoreCase);

                    if (exeIndex != -1)
                    {
                        // Cuts just after the extension, then takes the text after the last
                        // invalid file name character, e.g. "\"C:\Tools\run.exe\" -a" gives
                        // run.exe because the backslash is the last such character.
                        string quoteStrTmp = strFullPath.Substring(0, exeIndex + 4);
                        int lastB = quoteStrTmp.LastIndexOfAny(Path.GetInvalidFileNameChars());
                        if (lastB >= 0)
                        {
                            int length = exeIndex + 4 - lastB - 1;
                            strServiceExe = strFullPath.Substring(lastB + 1, length);
                        }
                        else
                        {
                            // No separator or quote before the extension, so the name runs from
                            // the start of the string through the extension.
                            strServiceExe = strFullPath.Substring(0, exeIndex + 4);
                        }
                    }
                    else if (sysIndex != -1)
                    {
                        string quoteStrTmp = strFullPath.Substring(0, sysIndex + 4);
                        int lastB = quoteStrTmp.LastIndexOfAny(Path.GetInvalidFileNameChars());
                        if (lastB >= 0)
                        {
                            int length = sysIndex + 4 - lastB - 1;
                            strServiceExe = strFullPath.Substring(lastB + 1, length);
                        }
                        else
                        {
                            strServiceExe = strFullPath.Substring(0, sysIndex + 4);
                        }
                    }
                    else if (bat != -1)
                    {
                        string quoteStrTmp = strFullPath.Substring(0, bat + 4);
                        int lastB = quoteStrTmp.LastIndexOfAny(Path.GetInvalidFileNameChars());
                        if (lastB >= 0)
                        {
                            int length = bat + 4 - lastB - 1;
                            strServiceExe = strFullPath.Substring(lastB + 1, length);
                        }
                        else
                        {
                            strServiceExe = strFullPath.Substring(0, bat + 4);
                        }
                    }
                    else
                    {
                        // No known extension; the name is taken after the last invalid character,
                        // ending one character before the end of the full string.
                        m_logger.WarnFormat("ParsExe service exeutable is not .exe or .sys [{0}]", strFullPath);
                        if (strFullPath.Contains("\""))
                        {
                            // For "\"C:\x\tool\"", the text before the last quote ends in "\tool",
                            // the last backslash sets the start, and the length arithmetic yields
                            // tool.
                            string strexe = strFullPath.Substring(0, strFullPath.LastIndexOf("\"", System.StringComparison.InvariantCulture));
                            int lastB = strexe.LastIndexOfAny(Path.GetInvalidFileNameChars());
                            if (lastB >= 0)
                            {
                                int length = strFullPath.Length - 1 - lastB - 1;
                                strServiceExe = strFullPath.Substring(lastB + 1, length);
                            }
                            else
                            {
                                strServiceExe = strFullPath.Substring(0, strFullPath.Length - 1);
                            }
                        }
                        else
                        {
                            int lastB = strFullPath.LastIndexOfAny(Path.GetInvalidFileNameChars());
                            if (lastB >= 0)
                            {
                                int length = strFullPath.Length - 1 - lastB - 1;
                                strServiceExe = strFullPath.Substring(lastB + 1, length);
                            }
                            else
                            {
                                strServiceExe = strFullPath.Substring(0, strFullPath.Length - 1);
                            }
                        }

                    }

                    // Same validation and quoting as in GetExeName, so both entry points return
                    // names in one format.
                    if (IsValidfilename(strServiceExe, logger) == true)
                    {
                        strServiceExe = '\"' + strServiceExe + '\"';
                        m_logger.DebugFormat("ParsExe IsValidExeName returned [true] returning [{0}]", strServiceExe);
                        return strServiceExe;
                    }
                    else
                    {
                        m_logger.WarnFormat("ParsExe IsValidExeName for [{0}] after parse [{1}] returned [false] returning Empty", strFullPath, strServiceExe);
                        return string.Empty;
                    }
                }
                else
                {
                    m_logger.WarnFormat("strFullPath is Empty");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                m_logger.ErrorFormat("Exception parsing [{0}] exception is {1}", strFullPath, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Retrive the relam MAC address of this IP address.
        /// </summary>
        /// <param name="ipaddr">this ip address</param>
        /// <param name="strMac">relam mac address</param>
        /// <param name="logger">IAgentLog</param>
        /// <returns>returns true if mac address is retrieved, others false</returns>
        private bool ThrowIfNotPresent_GetRealMacNEW(IPAddress ipaddr, ref string strMac, IAgentLog logger)
        {
            // Wraps the safe native MAC lookup; exceptVal receives a code from that call and is
            // logged in hex, while the result and strMac come straight from it.
            bool retVal = false;
            String mIP = ipaddr.ToString();
            if (logger.IsDebugEnabled) { logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): in IP:{0}", mIP); }

            UInt32 exceptVal = 0;
            retVal = NASafeInvoke.GetRealMacNEW(mIP, ref strMac, ref exceptVal, logger);

            if (logger.IsDebugEnabled) { logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): out IP:{0} mac:{1} except:{2:x} ret:{3}", mIP, strMac, exceptVal, retVal); }

            return retVal;
        }

        /// <summary>
        /// Retrive the relam MAC address of this IP address.
        /// </summary>
        /// <param name="ipAddress">this ip address</param>
        /// <param name="strMac">relam mac address</param>
        /// <returns>returns true if mac address is retrieved, others false</returns>
        private bool GetRealMAC(IPAddress ipAddress, ref string strMac)
        {
            // Tries the safe native lookup first and, only if it throws, falls back to
            // NAWinHelper; if both throw, false is returned and strMac keeps whatever value it
            // last held.
            bool retVal = false;
            try
            {
                retVal = ThrowIfNotPresent_GetRealMacNEW(ipAddress, ref strMac, logger);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("GetRealMAC: GetRealMacNEW unavailable: {0}", e.Message);

                try
                {
                    retVal = NAWinHelper.GetRealMAC(ipAddress, ref strMac);
                }
                catch (Exception e1)
                {
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat("GetRealMAC: GetRealMAC exception: {0}", e1.Message);
                }
            }
            if (logger.IsDebugEnabled) { logger.DebugFormat("GetRealMAC: mac:{0} ret:{1}", strMac, retVal); }

            return retVal;
        }

        /// <summary>
        /// Format the os name
        /// </summary>
        /// <param name="caption">raw os name</param>
        /// <returns>formated os name</returns>
        private string FormateOSName(string caption)
        {
            // Only strips the trademark and registered signs; no other normalisation is applied to
            // the caption.
            return this.RemoveRegisteredAndTMSymbols(caption);
        }

        /// <summary>
        /// Resolve a IP address array string.
        /// The first one without errors will be selected.
        /// </summary>
        /// <param name="ipString">in string format</param>
        /// <returns>reoslve ip address back</returns>
        private string ResolveIPs(string ipString)
        {
            // Returns null when the list is empty or no entry gives a result with the flag left
            // false; an entry that is not a valid IP address makes IPAddress.Parse throw and ends
            // the whole loop.
            string resolvedIP = null;
            // Empty entries from doubled or trailing commas are skipped, and each entry is trimmed
            // before parsing.
            foreach (string ipStr in ipString.Split(
                                    new char[] { ',' },
                                    StringSplitOptions.RemoveEmptyEntries))
            {
                // Reset per entry so the flag set by one ResolveIP call never leaks into the
                // decision for the next address.
                bool bResolvedIPv4 = false;
                resolvedIP = this.ResolveIP(
                    IPAddress.Parse(ipStr.Trim()),
                    ref bResolvedIPv4);

                //resolved:return
                if (!bResolvedIPv4)
                    return resolvedIP;
            }
            return null;
        }

        private System.DateTime ConvertTime(string strTime)
        {
            /*
            yyyyMMddHHmmss.xxxxxx{+|-}<N>
            yyyy Year (0000-9999) 
            MM Month (00-12) 
            dd Day (01-31) 
            HH Hour (00-23) 
            mm Minutes (00-59) 
            ss Seconds (00-59) 
            xxxxxx Milliseconds (000000-999999) 
            {+|-} Timezone offset +/- (indicates if positive or negative offset from CUT)
            <N> Timezone offset in hour or 
             */
            int year, month, day, hour, minute;
            // Only the first fourteen characters are read; the fractional part and timezone offset
            // are ignored, so the result is not adjusted for the offset and has
            // DateTimeKind.Unspecified.
            int second = 0;
            // Input shorter than fourteen characters makes Substring throw, and out-of-range
            // fields such as month 00 make the DateTime constructor throw; neither is caught here.
            year = System.Convert.ToInt32(strTime.Substring(0, 4));
            month = System.Convert.ToInt32(strTime.Substring(4, 2));
            day = System.Convert.ToInt32(strTime.Substring(6, 2));
            hour = System.Convert.ToInt32(strTime.Substring(8, 2));
            minute = System.Convert.ToInt32(strTime.Substring(10, 2));
            second = System.Convert.ToInt32(strTime.Substring(12, 2));
            return new System.DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// filter out IPV6 from IPs
        /// </summary>
        /// <param name="ips">ip array</param>
        /// <returns>results</returns>
        private string FilterIPv6(string ips)
        {
            string filteredIPs = "";
            foreach (string individual in ips.Split(','))
            {
                if (individual.IndexOf(':') == -1)
                {
                    filteredIPs += individual + ",";
                }
            }
            // All entries removed or the input empty: return an empty string, since there is no
            // trailing comma to trim.
            if (filteredIPs.Length == 0)
            {
                return filteredIPs;
            }
            // Drops the trailing comma added after the last kept entry.
            return filteredIPs.Substring(0, filteredIPs.Length - 1);
        }

        /// <summary>
        /// round number
        /// </summary>
        /// <param name="input"></param>
        /// <param name="unit"></param>
        /// <returns></returns>
        private string RoundNumber(string input, int unit)
        {
            // Rounds to the nearest multiple of unit, e.g. "1000" with unit 1024 gives 0.977
            // rounded to 1, so "1024". Decimal rounding sends halves to the even value, so 1536
            // gives 2048 and 2560 also gives 2048. Non-integer input throws from int.Parse and
            // unit 0 throws on division.
            int orig = int.Parse(input);
            return ((int)(Math.Round((decimal)orig / unit, 0)) * unit).ToString();

        }


        /// <summary>
		/// Get memeory type according to DMTF provided standard
        /// </summary>
        private string GetMemoryType(string input)
        {
            // Null or empty input, and any code with no case below, give "Unknown"; matching is on
            // the exact string, so " 20" or "020" also fall through.
            string output = "Unknown";
            if (string.IsNullOrEmpty(input))
                return output;

            switch (input)
            {
                case "1":
                    output = "Other";
                    break;
                case "2":
                    output = "DRAM";
                    break;
                case "3":
                    output = "Synchronous DRAM";
                    break;
                case "4":
                    output = "Cache DRAM";
                    break;
                case "5":
                    output = "EDO";
                    break;
                case "6":
                    output = "EDRAM";
                    break;
                case "7":
                    output = "VRAM";
                    break;
                case "8":
                    output = "SRAM";
                    break;
                case "9":
                    output = "RAM";
                    break;
                case "10":
                    output = "ROM";
                    break;
                case "11":
                    output = "Flash";
                    break;
                case "12":
                    output = "EEPROM";
                    break;
                case "13":
                    output = "FEPROM";
                    break;
                case "14":
                    output = "EPROM";
                    break;
                case "15":
                    output = "CDRAM";
                    break;
                case "16":
                    output = "3DRAM";
                    break;
                case "17":
                    output = "SDRAM";
                    break;
                case "18":
                    output = "SGRAM";
                    break;
                case "19":
                    output = "RDRAM";
                    break;
                case "20":
                    output = "DDR";
                    break;
                case "21":
                    output = "DDR-2";
                    break;
                case "22":
                    output = "DDR2 FB-DIMM";
                    break;
                case "24":
                    output = "DDR3";
                    break;
                case "25":
                    output = "FBD2";
                    break;
                case "26":
                    output = "DDR4";
                    break;
                case "27":
                    output = "LPDDR";
                    break;
                case "28":
                    output = "LPDDR2";
                    break;
                case "29":
                    output = "LPDDR3";
                    break;
                case "30":
                    output = "LPDDR4";
                    break;
                case "31":
                    output = "Logical Non-volatile device";
                    break;
                case "32":
                    output = "HBM";
                    break;
                case "33":
                    output = "HBM2";
                    break;
            }

            return output;
        }

        /// <summary>
		/// Get server chassis type according to DMTF provided standard
        /// </summary>
        private string GetChassisName(string input)
        {
            // Same approach as GetMemoryType: exact string codes map to names, and both code 2 and
            // anything unlisted give "Unknown".
            string output = "Unknown";
            if (string.IsNullOrEmpty(input))
                return output;

            switch (input)
            {
                case "1":
                    output = "Other";
                    break;
                case "2":
                    output = "Unknown";
                    break;
                case "3":
                    output = "Desktop";
                    break;
                case "4":
                    output = "Low Profile Desktop";
                    break;
                case "5":
                    output = "Pizza Box";
                    break;
                case "6":
                    output = "Mini Tower";
                    break;
                case "7":
                    output = "Tower";
                    break;
                case "8":
                    output = "Portable";
                    break;
                case "9":
                    output = "Laptop";
                    break;
                case "10":
                    output = "Notebook";
                    break;
                case "11":
                    output = "Handheld";
                    break;
                case "12":
                    output = "Docking Station";
                    break;
                case "13":
                    output = "All-in-One";
                    break;
                case "14":
                    output = "Sub-Notebook";
                    break;
                case "15":
                    output = "Space Saving";
                    break;
                case "16":
                    output = "Lunch Box";
                    break;
                case "17":
                    output = "Main System Chassis";
                    break;
                case "18":
                    output = "Expansion Chassis";
                    break;
                case "19":
                    output = "Sub-Chassis";
                    break;
                case "20":
                    output = "Bus Expansion Chassis";
                    break;
                case "21":
                    output = "Peripheral Chassis";
                    break;
                case "22":
                    output = "Storage Chassis";
                    break;
                case "23":
                    output = "Rack Mount Chassis";
                    break;
                case "24":
                    output = "Sealed-case PC";
                    break;
                case "25":
                    output = "Multi-system chassis";
                    break;
                case "26":
                    output = "Compact PCI";
                    break;
                case "27":
                    output = "Advanced TCA";
                    break;
                case "28":
                    output = "Blade";
                    break;
                case "29":
                    output = "Blade Enclosure";
                    break;
                case "30":
                    output = "Tablet";
                    break;
                case "31":
                    output = "Convertible";
                    break;
                case "32":
                    output = "Detachable";
                    break;
                case "33":
                    output = "IoT Gateway";
                    break;
                case "34":
                    output = "Embedded PC";
                    break;
                case "35":
                    output = "Mini PC";
                    break;
                case "36":
                    output = "Stick PC";
                    break;
                default:
                    output = "Unknown";
                    break;
            }

            return output;
        }



        /// <summary>
        /// test wmi port to do full feature asset scan by wmi
        /// </summary>
        /// <returns>true/false</returns>
        public bool WMIPrecheck()
        {
            // Two-stage check: TCP port 135 must accept a connection before a WMI test query is
            // tried with the stored credentials, so the query only runs against hosts with the
            // port open.
            try
            {
                NAPortProbe portProbe = new NAPortProbe();

                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck: Testing WMI port for ip: {0}", m_ipaddr); }
                if (portProbe.TCPScan(m_ipaddr, 135))
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck: WMI port is accessible for ip: {0}", m_ipaddr); }

                    NAWmiProbe wmiProbe = new NAWmiProbe(true);
                    WMIConnection testConn = new WMIConnection();

                    testConn.UserName = m_wmiUserName;
                    testConn.Password = m_wmiPassword;
                    // The host is addressed by its IP string, so the test does not depend on name
                    // resolution.
                    testConn.HostName = m_ipaddr.ToString();

                    if (wmiProbe.WMIQueryPrecheck(testConn, m_ipaddr, precheckLogger))
                    {
                        if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck: WMI queries are accessible for ip: {0}", m_ipaddr); }
                        return true;
                    }
                    else
                    {
                        if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck: WMI queries not accessible for ip: {0}", m_ipaddr); }
                    }
                }
                else
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck: WMI port is not accessible for ip: {0}", m_ipaddr); }
                }

                // Reached when either the port check or the query check failed.
                return false;
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("WMIPrecheck exception: {0}", e.Message); }
                return false;
            }
        }


        /// <summary>
        /// Test if a run remote registry query can be successful
        /// </summary>
        /// <returns>true/false</returns>
        public bool RegQueryPrecheck()
        {
            // Unlike WMIPrecheck there is no port test first; the registry probe is tried directly
            // with the same stored credentials.
            try
            {
                NAWmiProbe wmiProbe = new NAWmiProbe(true);
                WMIConnection testConn = new WMIConnection();

                testConn.UserName = m_wmiUserName;
                testConn.Password = m_wmiPassword;
                testConn.HostName = m_ipaddr.ToString();

                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("RegQueryPrecheck: Testing registry query for ip: {0}", m_ipaddr); }

                if (wmiProbe.RegistryQueryPrecheck(testConn, m_ipaddr, precheckLogger))
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("RegQueryPrecheck: Registry queries are accessible for ip: {0}", m_ipaddr); }
                    return true;
                }
                else
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("RegQueryPrecheck: Registry queries are not accessible for ip: {0}", m_ipaddr); }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("RegQueryPrecheck exception: {0}", e.Message); }
                return false;
            }
        }

        /// <summary>
        /// Test if NetBios is available for doing asset scan
        /// </summary>
        /// <returns>true/false</returns>
        public bool NetBiosPrecheck()
        {
            // Counts NetBIOS as usable when a full asset scan through the probe succeeds; the
            // returned attributes are discarded here.
            try
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Testing NetBios for ip: {0}", m_ipaddr); }

                NANetBIOSProbe nbProbe = new NANetBIOSProbe();
                Dictionary<NANetBIOSProbe.NBT_ATTRIBUTES, string> cspropsout = null;

                if (nbProbe.AssetScan(m_ipaddr, out cspropsout))
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("NetBios is accessible for ip: {0}", m_ipaddr); }
                    return true;
                }
                else
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Netbios is not accessible for ip: {0}", m_ipaddr); }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("NetBiosPrecheck exception: {0}", e.Message); }
                return false;
            }
        }

        /// <summary>
        /// Test if SNMP is reachable
        /// </summary>
        /// <returns>true/false</returns>
        public bool SNMPPrecheck()
        {
            // Any exception from building or testing the probe, such as missing configuration, is
            // logged and reported as unreachable.
            try
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Testing SNMP port for ip: {0}", m_ipaddr); }

                //SNMP default port is 161
                WelreRa snmpProbe = new WelreRa(m_ipaddr, this.snmpCfg, this.m_miboids);

                // The result comes from WelreRa.InitialTest using the configured SNMP settings
                // and MIB OIDs.
                if (snmpProbe.InitialTest())
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SNMP port is accessible for ip: {0}", m_ipaddr); }
                    return true;
                }
                else
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SNMP port is not accessible for ip: {0}", m_ipaddr); }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SNMPPrecheck exception: {0}", e.Message); }
                return false;
            }
        }

        /// <summary>
        /// Run a remote WNetConnection to ADMIN$ folder on the device to test if Resource Browsing can work
        /// </summary>
        /// <returns>true/false</returns>
        public bool AdminSharePrecheck()
        {
            // First connects to the host's root UNC path, and only if that works connects to
            // ADMIN$ and proves write access by creating and deleting a test file.
            if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Testing ADMIN share for ip: {0}", m_ipaddr); }
            try
            {
                string netPath = "\\\\" + m_ipaddr.ToString();
                string adminSharePath = netPath + "\\ADMIN$";
                string precheckTestFilePath = adminSharePath + "\\precheckTest.txt";
                bool adminConnected = false;

                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("ADMIN$ precheckTestFilePath: {0} ", precheckTestFilePath); }

                WNetConnection conn = null;
                try
                {
                    // Null user name and password are passed, so the connection uses whatever
                    // credentials WNetConnection applies by default rather than the stored WMI
                    // credentials.
                    conn = new WNetConnection(null, null, netPath);
                    conn.Connect();
                    adminConnected = true;
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("ADMIN$ precheck: Connected to device ip: {0}", m_ipaddr); }
                    // Disconnects on success here; the finally block repeats the check so the
                    // connection is also closed when Connect throws after connecting.
                    if (conn.Connected) { conn.Disconnect(); }
                }
                catch (Exception e)
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("ADMIN$ precheck: Failed to connect to device ip: {0}, exception: {1}", m_ipaddr, e.Message); }
                    adminConnected = false;
                }
                finally
                {
                    if (conn != null && conn.Connected) { conn.Disconnect(); }
                }
                // Cleared so the second stage starts with a fresh connection object and the
                // finally below never acts on the first one.
                conn = null;

                if (adminConnected)
                {
                    try
                    {
                        conn = new WNetConnection(null, null, adminSharePath);
                        conn.Connect();
                        bool adminAccessible = false;
                        // A leftover test file is deleted, and success is judged by its absence
                        // afterwards.
                        if (File.Exists(precheckTestFilePath))
                        {
                            File.Delete(precheckTestFilePath);
                            if (!File.Exists(precheckTestFilePath))
                                adminAccessible = true;
                        }
                        else
                        {
                            // The stream from File.Create is closed at once so the open handle
                            // does not block the following delete.
                            File.Create(precheckTestFilePath).Close();
                            if (File.Exists(precheckTestFilePath))
                            {
                                File.Delete(precheckTestFilePath);
                                adminAccessible = true;
                            }
                        }
                        if (conn.Connected) { conn.Disconnect(); }

                        if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("ADMIN$ folder is accessible for ip: {0}", m_ipaddr); }
                        // May return false even though the success message above was logged, when
                        // the create or delete had no effect.
                        return adminAccessible;
                    }
                    catch (Exception ex)
                    {
                        if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("AdminSharePrecheck: Connection exception: {0}", ex.Message); }
                    }
                    finally
                    {
                        if (conn != null && conn.Connected) { conn.Disconnect(); }
                    }
                }

                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("ADMIN$ folder not accessible for ip: {0}", m_ipaddr); }
                // Reached when the root connection failed or any second-stage step threw.
                return false;
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("AdminSharePrecheck: Exception: {0}", e.Message); }
            }
            // Only reached after the outer catch logs an exception.
            return false;
        }

        /// <summary>
        /// Test if SSH port 22 is reachable
        /// </summary>
        /// <returns>true/false</returns>
        public bool SSHPrecheck()
        {
            try
            {
                NAPortProbe portProbe = new NAPortProbe();

                //SSH communication protocol uses TCP by default and is assigned to TCP port 22
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("Testing SSH port for ip: {0}", m_ipaddr); }
                // Only checks that TCP port 22 accepts a connection; no SSH handshake or login is
                // tried.
                if (portProbe.TCPScan(m_ipaddr, 22))
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SSHPrecheck: SSH port is accessible for ip: {0}", m_ipaddr); }
                    return true;
                }
                else
                {
                    if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SSHPrecheck: SSH port is not accessible for ip: {0}", m_ipaddr); }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (precheckLogger.IsDebugEnabled) { precheckLogger.DebugFormat("SSHPrecheck exception: {0}", e.Message); }
                return false;
            }
        }

    }

    /// <summary>
    /// Event data for scan completion: the scanned address and a free-form status, both settable
    /// after construction.
    /// </summary>
    public class NAAssetScannerCompleteEventArgs : EventArgs
    {
        private string m_strStatus;
        private IPAddress m_ipaddr;

        /// <summary>
        /// Stores both values as given; no null checks are made on either.
        /// </summary>
        public NAAssetScannerCompleteEventArgs(IPAddress ipaddr, string status)
        {
            m_ipaddr = ipaddr;
            m_strStatus = status;
        }

        public string Status
        {
            get
            {
                return m_strStatus;
            }
            set
            {
                m_strStatus = value;
            }
        }

        public IPAddress Ipaddress
        {
            get { return m_ipaddr; }
            set { m_ipaddr = value; }

        }
    }
}
