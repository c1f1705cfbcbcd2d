/*
 * Queries one network device over SNMP and turns the replies into lists of string dictionaries,
 * filed under SNMPQueries keys. The constructor builds one SnmpClientV3Support from the supplied
 * properties. Every scan method then issues snmpGet and getIndex calls through that shared client,
 * and uses the stored address only for logging. ScanAsset and ScanIMR are the two entry points:
 * each runs a fixed sequence of scans and adds every successful list to the caller's results
 * dictionary, while InitialTest is a one-get reachability check. Each scan method wraps its device
 * queries in its own try, so one failing table does not stop the other scans in the same sequence.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.module.snmp.v3support;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Per-device state is the client, the address used in log lines and the optional custom MIB
    /// list. Create one instance per device and call the scan methods on it.
    /// </summary>
    public class WelreRa
    {
        //use log4net as default
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(WelreRa)));

        #region MIB define
        /// <summary>
        /// Column OIDs below get a row suffix appended as "." plus the index, so strIfDescr + ".3"
        /// reads the description of row 3. The two OIDs ending in ".0" are scalars and are queried
        /// as they stand.
        /// </summary>
        private static string strIfIndex = "1.3.6.1.2.1.2.2.1.1";
        private static string strIfDescr = "1.3.6.1.2.1.2.2.1.2";
        private static string strIfType = "1.3.6.1.2.1.2.2.1.3";
        private static string strIfSpeed = "1.3.6.1.2.1.2.2.1.5";
        private static string strIfPhyAddr = "1.3.6.1.2.1.2.2.1.6";
        private static string strIfAdminStatus = "1.3.6.1.2.1.2.2.1.7";
        private static string strIfOutOctets = "1.3.6.1.2.1.2.2.1.16";
        private static string strIfAlias = "1.3.6.1.2.1.31.1.1.1.18";
        private static string strIfName = "1.3.6.1.2.1.31.1.1.1.1";
        private static string strIfHCOutOctets = "1.3.6.1.2.1.31.1.1.1.10";
        private static string strIfHighSpeed = "1.3.6.1.2.1.31.1.1.1.15";
        private static string strIpAdEntIfIndex = "1.3.6.1.2.1.4.20.1.2";
        private static string strSysDescr = "1.3.6.1.2.1.1.1.0";
        private static string strIpNetToMediaPhysAddress = "1.3.6.1.2.1.4.22.1.2";
        /// <summary>
        /// ScanOSInfo reads this vendor scalar. A usable reply adds a Version entry and replaces
        /// the sysDescr caption with a fixed string.
        /// </summary>
        private static string fgSysVersion = "1.3.6.1.4.1.12356.101.4.1.1.0";
        private static string strHrProcessorFrwID = "1.3.6.1.2.1.25.3.3.1.1";
        private static string strHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3";
        private static string strHrDeviceID = "1.3.6.1.2.1.25.3.2.1.4";
        private static string strHrDiskStorageAccess = "1.3.6.1.2.1.25.3.6.1.1";
        private static string strHrDiskStorageCapacity = "1.3.6.1.2.1.25.3.6.1.4";
        private static string strHrDiskStorageMedia = "1.3.6.1.2.1.25.3.6.1.2";
        private static string strHrStorageAllocationUnits = "1.3.6.1.2.1.25.2.3.1.4";
        private static string strHrStorageSize = "1.3.6.1.2.1.25.2.3.1.5";
        private static string strHrDiskStorageRemoveble = "1.3.6.1.2.1.25.3.6.1.3";
        private static string strHrStorageType = "1.3.6.1.2.1.25.2.3.1.2";
        private static string strHrSWRunName = "1.3.6.1.2.1.25.4.2.1.2";
        private static string strhrSWInstalledName = "1.3.6.1.2.1.25.6.3.1.2";
        private static string strHrStorageDescr = "1.3.6.1.2.1.25.2.3.1.3";
        private static string strHrPartitionFSIndex = "1.3.6.1.2.1.25.3.7.1.5";
        private static string strHrFSStorageIndex = "1.3.6.1.2.1.25.3.8.1.7";
        /// <summary>
        /// This one is used as a value, not as a column to query. ScanRAMInfo passes it to
        /// lookupTargetValue as the storage-type value to look for.
        /// </summary>
        private static string strHrStorageRam = "1.3.6.1.2.1.25.2.1.2";
        private static string strRAIDControlName = "1.3.6.1.4.1.3582.4.1.4.1.3.1.12";
        private static string strRAIDNumber = "1.3.6.1.4.1.3582.4.1.4.1.3.1.13";
        /// <summary>
        /// These three entity OIDs start with a dot, unlike the rest. They are still extended with
        /// "." plus the row suffix in the same way.
        /// </summary>
        private static string strPhyEntityModel = ".1.3.6.1.2.1.47.1.1.1.1.13";
        private static string strPhyEntitySerial = ".1.3.6.1.2.1.47.1.1.1.1.11";
        private static string strPhyEntityManufacturer = ".1.3.6.1.2.1.47.1.1.1.1.12";
        private static string strCUCMccmName = "1.3.6.1.4.1.9.9.156.1.1.2.1.2";
        private static string strCUCMccmVersion = "1.3.6.1.4.1.9.9.156.1.1.2.1.4";
        private static string strDellBatteryConnectionNumber = "1.3.6.1.4.1.674.10893.1.20.130.16.1.3";
        private static string strDellBatteryControllerNumber = "1.3.6.1.4.1.674.10893.1.20.130.16.1.5";

        /// <summary>
        /// These are public key names for the rows of the RAM result, so readers of SNMPQueries.RAM
        /// can use them instead of string literals.
        /// </summary>
        public static readonly string RamUnit = "RAMUnit";
        public static readonly string RamUnitCount = "RAMUnitCount";
        #endregion

        /// <summary>
        /// These are keys of the results dictionary. ScanAsset adds MAC, OS, CPU, MAD, LD, SW, RAM,
        /// CUCM, PHYENTITY, DELLRAIDCONTROLLERBATTERY and SNMPSUCCESS. ScanIMR adds INT, INT64, MIB
        /// and RAID. The two sets do not overlap, so one dictionary can take the results of both
        /// calls without a duplicate-key exception.
        /// </summary>
        public enum SNMPQueries
        {
            CPU, INT, LD, MAC, MAD, MIB, OS, RAM, SW, RAID, DELLRAIDCONTROLLERBATTERY, PHYENTITY, CUCM, SNMPSUCCESS, INT64

        }

        #region Probe Parameter
        /// <summary>
        /// One custom query for ScanMIBInfo is an OID plus an optional row index. A null or empty
        /// Index makes ScanMIBInfo walk MIBOID as a table and read every row. A set Index reads
        /// only the single instance MIBOID + "." + Index.
        /// </summary>
        public struct NAMIBSetting
        {
            private string strMIBOID;  // the mib que
            private string strIndex;  // the parent index of mib
            public NAMIBSetting(string strMIbOid, string strInd) { strMIBOID = strMIbOid; strIndex = strInd; }
            /// <summary>
            /// mib id
            /// </summary>
            public string MIBOID
            {
                set
                {
                    strMIBOID = value;
                }
                get
                {
                    return strMIBOID;
                }
            }
            /// <summary>
            /// mib id parrent id if mib id is table id
            /// </summary>
            public string Index
            {
                set
                {
                    strIndex = value;
                }
                get
                {
                    return strIndex;
                }
            }
        }
        /// <summary>
        /// This holds the caller's NAMIBSetting list. ScanIMR skips the custom MIB scan when it is
        /// null. ScanMIBInfo's foreach casts each element to NAMIBSetting, so an element of any
        /// other type throws there, outside that method's try.
        /// </summary>
        private System.Collections.ArrayList m_miboids;
        /// <summary>
        /// This stays null if anything in the constructor's try throws. Any scan that reaches the
        /// client then gets a NullReferenceException, which that scan's catch turns into a false
        /// result or a skipped setting.
        /// </summary>
        private SnmpClientV3Support m_SC;
        /// <summary>
        /// After construction this is read only to label log lines.
        /// </summary>
        private IPAddress m_ipaddr;
        #endregion

        #region Construct and Destruct
        /// <summary>
        /// Builds the SNMP client for one device. Version 3 fills the V3 settings, and versions 1
        /// and 2 fill the shared V2V1 settings with the community used for both read and write. Any
        /// exception is only logged, which leaves m_SC null, so every later scan then fails.
        /// </summary>
        public WelreRa(IPAddress ipaddr, SnmpProperties properties, System.Collections.ArrayList miboids)
        {
            SnmpConfigV3Support cfg = new SnmpConfigV3Support();
            m_ipaddr = ipaddr;
            m_miboids = miboids;
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("{0} SNMPProbe initializing", ipaddr.ToString());
                }
                // When validProperties is false, neither version branch runs. cfg then keeps
                // whatever defaults SnmpConfigV3Support gives it, apart from the V3 target fields
                // set after this block.
                if (properties.validProperties)
                {

                    // The version is matched as an exact string. Any value other than "1", "2" or
                    // "3" skips both branches and leaves the version-specific settings at their
                    // defaults.
                    if (properties.SNMPVersion == "3")
                    {
                        cfg.V3.SnmpContextName = properties.v3.snmpContextName;
                        cfg.V3.SnmpV3UserName = properties.v3.snmpV3UserName;
                        cfg.V3.SnmpV3AuthPassword = properties.v3.snmpV3AuthPassword;
                        cfg.V3.SnmpV3AuthTypeStr = properties.v3.snmpV3AuthType;
                        cfg.V3.SnmpV3EncryptionPassword = properties.v3.snmpV3EncryptionPassword;
                        cfg.V3.SnmpV3EncryptionTypeStr = properties.v3.snmpV3EncryptionType;
                        cfg.V3.SnmpV3Port = properties.v3.snmpV3Port;
                        cfg.V3.SnmpV3Retry = properties.v3.snmpV3Retry;
                        cfg.V3.SnmpV3Timeout = properties.v3.snmpV3Timeout;

                        cfg.V3.TargetUri = ipaddr.ToString();
                        cfg.V3.TargetUriOriginal = ipaddr.ToString();
                        cfg.V3.IsDiscovery = true;
                        cfg.SnmpVersion = "3";
                    }
                    else if (properties.SNMPVersion == "1" || properties.SNMPVersion == "2")
                    {
                        // SnmpVersion is written both to the top-level config and to V2V1.
                        // ScanSnmpDiscoveryResult and InitialTest read the top-level copy through
                        // m_SC.Cfg.
                        cfg.V2V1.Port = properties.SNMPPort;
                        cfg.V2V1.ReadCommunityString = properties.SNMPCommunity;
                        cfg.SnmpVersion = properties.SNMPVersion;
                        cfg.V2V1.SnmpVersion = properties.SNMPVersion;
                        cfg.V2V1.WriteCommunityString = properties.SNMPCommunity;
                        cfg.V2V1.DefaultTimeout = properties.SNMPTimeout;
                        cfg.V2V1.DefaultTries = properties.SNMPRetry;

                        cfg.V2V1.TargetUri = ipaddr.ToString();
                        cfg.V2V1.TargetUriOriginal = ipaddr.ToString();
                        cfg.V2V1.IsDiscovery = true;
                    }
                }
                else
                {
                    Logger.InfoFormat("", new object[] { });
                }

                // These lines run for every version, including 1 and 2 and the invalid-properties
                // case. The V3 block therefore always names the device, even when V3 is not the
                // active version.
                cfg.V3.TargetUri = ipaddr.ToString();
                cfg.V3.TargetUriOriginal = ipaddr.ToString();
                cfg.V3.IsDiscovery = true;
                // The client is created last, after every setting is in place. No code after this
                // point can leave it partly configured.
                m_SC = new SnmpClientV3Support(cfg);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("{0} SNMPProbe initialize failed, ex is {1}", ipaddr.ToString(), ex.ToString());
                }
            }
        }


        #endregion

        /// <summary>
        /// This is a reachability check made of one get of a system-group scalar. Only an exception
        /// counts as failure. The returned value is ignored, so a reply that carries the library's
        /// exception-status text still gives true. A null client also lands in the catch and gives
        /// false.
        /// </summary>
        public bool InitialTest()
        {
            string strOid = "1.3.6.1.2.1.1.2.0";

            try
            {
                m_SC.snmpGet(strOid);
            }
            catch
            {
                if (Logger.IsDebugEnabled)
                {
                    // The inner try keeps a failure while reading the config for the log message,
                    // such as a null client, from escaping the outer catch.
                    try
                    {
                        if (m_SC.Cfg.SnmpVersion == "1" || m_SC.Cfg.SnmpVersion == "2")
                        {
                            Logger.DebugFormat("SNMP Check for device {0} Failed: Not able to scan the OID {1}(sysDescr)", m_ipaddr.ToString(), strOid);
                        }
                        else
                        {
                            Logger.DebugFormat("SNMP Check for device {0} Failed: Not able to scan the OID {1}(sysDescr)", m_ipaddr.ToString(), strOid);
                        }

                    }
                    catch { }

                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends one dictionary for interface row strIndex with the keys Description, PhyAddr,
        /// IPAddr, Index, IfAlias and IfSpeed, and returns true whenever it returns normally. The
        /// description and speed gets sit outside any try. An exception there propagates to
        /// ScanMACAddress, which abandons the whole MAC scan and returns false.
        /// </summary>
        private bool GenerateMACInfo(string strIP, string strIndex, ref System.Collections.ArrayList alMACInfo)
        {
            string strOid, strAlias, strSpeed, strOidDescr, strOidMAC, strDescr, strMAC;
            strOidDescr = strIfDescr + "." + strIndex;
            strDescr = m_SC.snmpGet(strOidDescr, true);
            strOidMAC = strIfPhyAddr + "." + strIndex;
            strMAC = "unknown";
            try
            {
                strMAC = m_SC.snmpGet(strOidMAC);
                // A reply that is null, or that equals the library's exception-status text
                // ignoring case, becomes "unknown". This guarantees the Replace call below never
                // runs on null.
                if (strMAC == null || strMAC.ToLower().Equals("org.snmp.snmp_pp.snmpexceptionstatus"))
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("GenerateMACInfo(): Received MAC address '{0}'. Changing to 'unknown'.", strMAC == null ? "null" : strMAC);
                    }
                    strMAC = "unknown";
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GenerateMACInfo(): Exception '{0}' while getting MAC address. Setting MAC address to 'unknown'.", ex.Message);
                }
                strMAC = "unknown";
            }
            // ifAlias comes from the extended interface table. If reading it throws, the row keeps
            // an empty alias instead of being dropped.
            try
            {
                strOid = strIfAlias + "." + strIndex;
                strAlias = m_SC.snmpGet(strOid);
            }

            catch (Exception ex)
            {
               
                    Logger.ErrorFormat("GenerateMACInfo():  because strIfAlias = 1.3.6.1.2.1.31.1.1.1.18 for index {0} doesn't exist Setting strIfAlias to empty ;  Exception '{1}' while getting MAC address.", strIndex, ex.Message);
                strAlias = "";
            }
            // 1.3.6.1.2.1.2.2.1.5
            strOid = strIfSpeed + "." + strIndex;
            strSpeed = m_SC.snmpGet(strOid);
            Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
            dict_tmp.Add("Description", strDescr);
            // Bytes separated by spaces are rejoined with colons, so "00 1a 2b 3c 4d 5e" becomes
            // "00:1a:2b:3c:4d:5e". A value with no spaces, including "unknown", passes through
            // unchanged.
            dict_tmp.Add("PhyAddr", strMAC.Replace(' ', ':'));
            dict_tmp.Add("IPAddr", strIP);
            dict_tmp.Add("Index", strIndex);
            dict_tmp.Add("IfAlias", strAlias);
            dict_tmp.Add("IfSpeed", strSpeed);
            alMACInfo.Add(dict_tmp);
            return true;
        }

        /// <summary>
        /// Builds MAC rows from the IP address table and, only when that table has no rows at all,
        /// from the net-to-media table. bRet changes only through GenerateMACInfo, which returns
        /// true whenever it returns normally. The method therefore returns true exactly when at
        /// least one non-loopback row was added and no exception ended the scan.
        /// </summary>
        private bool ScanMACAddress(out System.Collections.ArrayList alMACInfo)
        {
            alMACInfo = new System.Collections.ArrayList();
            string strOid, strIndex;
            bool bRet = false, bInterfaceExists = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMACAddress started for {0}", m_ipaddr.ToString());
            }
            try
            {
                /* get addr -> index mapping */
                System.Collections.ArrayList idx;
                // The row suffixes of the address table are the IP addresses themselves. The value
                // stored in each row is the interface index used below for the interface-table
                // gets.
                m_SC.getIndex(strIpAdEntIfIndex, out idx);
                foreach (string s1 in idx)
                {
                    bInterfaceExists = true;
                    if (!s1.Equals("127.0.0.1"))
                    {
                        strOid = strIpAdEntIfIndex + "." + s1;
                        strIndex = m_SC.snmpGet(strOid);
                        bRet = GenerateMACInfo(s1, strIndex, ref alMACInfo);

                    }
                }

                if (!bInterfaceExists)
                {
                    m_SC.getIndex(strIpNetToMediaPhysAddress, out idx);
                    int nPos = 0;
                    foreach (string s1 in idx)
                    {
                        // Each net-to-media suffix is the interface index followed by the IP
                        // address. For "7.a.b.c.d", nPos is 1, strIndex is "7" and strAddr is
                        // "a.b.c.d".
                        nPos = s1.IndexOf('.');
                        string strAddr = s1.Substring(nPos + 1);
                        if (!strAddr.Equals("127.0.0.1"))
                        {
                            strIndex = s1.Substring(0, nPos);
                            bRet = GenerateMACInfo(strAddr, strIndex, ref alMACInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMACAddress fail for {0}, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMACAddress exit for {0}, ret is: {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }


        /// <summary>
        /// Produces at most one row, with a Caption key and, when the vendor version OID answers
        /// usably, a Version key. It returns false with no row when sysDescr is null or empty, or
        /// when an exception escapes the inner try.
        /// </summary>
        private bool ScanOSInfo(out System.Collections.ArrayList alOSInfo)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanOSInfo starts for {0}", m_ipaddr.ToString());
            }
            alOSInfo = new System.Collections.ArrayList();
            bool bRet = false;
            try
            {

                string strOS = m_SC.snmpGet(strSysDescr, true);
                if (string.IsNullOrEmpty(strOS))
                    return false;

                Dictionary<string, string> dict_tmp = new Dictionary<string, string>();

                // Bug #70120  Removal Of Leading and Trailing \' from OperatingSystem
                if ((strOS.StartsWith("\"") && strOS.EndsWith("\"")))
                {
                    // Strips one surrounding pair of double quotes, so "\"abc\"" becomes abc. A
                    // value quoted on only one side is kept as it is.
                    strOS = strOS.Substring(1, strOS.Length - 2);
                }
                bool isFortiOS = false;

                // The vendor OID is optional. An exception here is swallowed, and an empty value
                // or one containing the exception-status text is only logged. In each of those
                // cases the row keeps the unquoted sysDescr as its caption.
                try
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScanOSInfo trying to get FortiGate Version OID [{0}]", fgSysVersion);
                    }
                    string fgVersion = m_SC.snmpGet(fgSysVersion, true);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScanOSInfo FortiGate Version [{0}]", fgVersion);
                    }

                    // Added for bug78268
                    if (!string.IsNullOrEmpty(fgVersion) && fgVersion.IndexOf("SnmpExceptionStatus", StringComparison.OrdinalIgnoreCase) < 0)
                    {

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanOSInfo FortiGate Version [{0}] added to OperatingSystem Table", fgVersion);
                        }
                        isFortiOS = true;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanOSInfo Setting FortiOS to [{0}]", isFortiOS);
                        }
                        dict_tmp.Add("Version", fgVersion);
                    }
                    else
                    {
                        // SNMP library is returning SnmpExceptionStatus as value and we are not taking it into account in any case
                        if (Logger.IsErrorEnabled)  Logger.ErrorFormat("ScanOSInfo bug78268 FortiGate Version [{0}] is null or empty or contain SnmpExceptionStatus ", fgVersion);
                    }

                }
                catch { }  //do not instrument this log, we do not want to skip elements, this it is not FortiOS, just the OID is not returning data.

                // The fixed caption is used only when the vendor version value was accepted and
                // added above. Otherwise the caption is the device's own description.
                if (isFortiOS)
                {
                    dict_tmp.Add("Caption", "FortiOS");
                }
                else
                {
                    dict_tmp.Add("Caption", strOS);
                }
                alOSInfo.Add(dict_tmp);
                bRet = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanOSInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanOSInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        /// <summary>
        /// Adds one row per processor-table index, with the description and device ID read from the
        /// device table at the same index. Processor rows share the device table's index under the
        /// host resources MIB. An empty processor table returns false. Any failing get returns
        /// false, and the caller then discards the rows gathered so far.
        /// </summary>
        private bool ScanCpuInfo(out System.Collections.ArrayList alCPUInfo)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCpuInfo starts for {0}", m_ipaddr.ToString());
            }
            bool bRet = false;
            alCPUInfo = new System.Collections.ArrayList();
            try
            {
                System.Collections.ArrayList idx;
                m_SC.getIndex(strHrProcessorFrwID, out idx);
                foreach (string s1 in idx)
                {
                    bRet = true;
                    string strOid, strDesc, strDevID;
                    strOid = strHrDeviceDescr + "." + s1;
                    strDesc = m_SC.snmpGet(strOid, true);
                    strOid = strHrDeviceID + "." + s1;
                    strDevID = m_SC.snmpGet(strOid);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Index", s1);
                    dict_tmp.Add("Description", strDesc);
                    dict_tmp.Add("DeviceId", strDevID);
                    alCPUInfo.Add(dict_tmp);
                }

            }

            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanCpuInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCpuInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        /// <summary>
        /// Adds one row per disk-storage index, with the keys Capability, Capacity, Type and
        /// Description. The description comes from the device table at the same index. An empty
        /// table returns false. Any exception aborts the scan with false.
        /// </summary>
        private bool ScanMADInfo(out System.Collections.ArrayList alMADInfo)
        {
            alMADInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMADInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                System.Collections.ArrayList idx;
                string strOid, strAccess, strCapacity, strMedia, strDesc;
                m_SC.getIndex(strHrDiskStorageAccess, out idx);
                int i = 0;
                foreach (string s1 in idx)
                {
                    bRet = true;
                    strOid = strHrDiskStorageAccess + "." + s1;
                    strAccess = m_SC.snmpGet(strOid);
                    strOid = strHrDiskStorageCapacity + "." + s1;
                    strCapacity = m_SC.snmpGet(strOid);
                    strOid = strHrDiskStorageMedia + "." + s1;
                    strMedia = m_SC.snmpGet(strOid);
                    strOid = strHrDeviceDescr + "." + s1;
                    strDesc = m_SC.snmpGet(strOid, true);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Capability", strAccess);
                    dict_tmp.Add("Capacity", strCapacity);
                    dict_tmp.Add("Type", strMedia);

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("strDeviceDesc = [{0}]", strDesc);
                    // Only descriptions equal to "Fixed Disk", ignoring case, are numbered, and
                    // the counter advances only on those rows. The first keeps the text, the
                    // second becomes "Fixed Disk1" and the third "Fixed Disk2". Other descriptions
                    // may still repeat.
                    if (string.Equals(strDesc, "Fixed Disk", StringComparison.OrdinalIgnoreCase))
                    {   // adding index to description since a machine can have more that one fixed disk and the description will be same for this cases
                        strDesc = (i == 0) ? strDesc : strDesc + i;
                        i++;
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("strDeviceDesc After adding index = [{0}]", strDesc);
                        dict_tmp.Add("Description", strDesc);
                    }
                    else
                    {
                        dict_tmp.Add("Description", strDesc);
                    }
                    alMADInfo.Add(dict_tmp);
                }


            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMADInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMADInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;


        }


        /// <summary>
        /// Lists storage-table entries that are not filtered out as memory. It returns true when at
        /// least one row was added. A null value from any get throws inside the loop and ends the
        /// scan with false, and the caller then drops the rows collected so far.
        /// </summary>
        private bool ScanLDInfo(out System.Collections.ArrayList alLDInfo)
        {
            alLDInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {

                string strType, strVolume, strOid, strUnitSize, strUnitCount;
                System.Collections.ArrayList idx = new System.Collections.ArrayList();
                m_SC.getIndex(strHrStorageDescr, out idx);

                foreach (string s1 in idx)
                {
                    strOid = strHrStorageType + "." + s1;
                    strType = m_SC.snmpGet(strOid);
                    // The type value is compared as text. Any type string whose last character is
                    // 3 or 6 is skipped.
                    if (strType.EndsWith("3") || strType.EndsWith("6"))
                        continue;
                    strOid = strHrStorageDescr + "." + s1;
                    strVolume = m_SC.snmpGet(strOid);
                    // Memory entries are also dropped by their description, compared ignoring case
                    // under the current culture, so they are filtered whatever type they report.
                    if (strVolume.Equals("Real Memory", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    if (strVolume.Equals("Swap Space", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    if (strVolume.Equals("Memory Buffers", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    strOid = strHrStorageAllocationUnits + "." + s1;
                    strUnitSize = m_SC.snmpGet(strOid);
                    strOid = strHrStorageSize + "." + s1;
                    strUnitCount = m_SC.snmpGet(strOid);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    // Sizes stay unparsed strings. Under the host resources MIB, bytes equal
                    // UnitSize times UnitCount, so 4096 and 250000 mean 1,024,000,000 bytes.
                    dict_tmp.Add("Volumn", strVolume);
                    dict_tmp.Add("UnitCount", strUnitCount);
                    dict_tmp.Add("UnitSize", strUnitSize);
                    dict_tmp.Add("DriveType", strType);
                    dict_tmp.Add("Index", s1);
                    bRet = true;
                    alLDInfo.Add(dict_tmp);


                }


            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanLDInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;


        }


        /// <summary>
        /// Adds one row per running-software entry with its name and row index. An empty table
        /// returns false, and a failing get returns false for the whole scan.
        /// </summary>
        private bool ScanSWInfo(out System.Collections.ArrayList alSWInfo)
        {
            alSWInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                string strName, strOid;
                System.Collections.ArrayList idx;
                m_SC.getIndex(strHrSWRunName, out idx);
                foreach (string s1 in idx)
                {
                    strOid = strHrSWRunName + "." + s1;
                    strName = m_SC.snmpGet(strOid, true);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Name", strName);
                    dict_tmp.Add("Index", s1);
                    bRet = true;
                    alSWInfo.Add(dict_tmp);
                }

            }

            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanSWInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSWInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;


        }


        /// <summary>
        /// Reads a single RAM row from the storage table. Any exception, including one from the
        /// index lookup, gives false and no row.
        /// </summary>
        private bool ScanRAMInfo(out System.Collections.ArrayList alRAMInfo)
        {
            alRAMInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRAMInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                // lookupTargetValue receives the storage-type column and the RAM type value. Its
                // result is used as the storage row index for the size and unit gets below.
                string strIndex = m_SC.lookupTargetValue(strHrStorageType, strHrStorageRam);
                string strOid1 = strHrStorageSize + "." + strIndex;
                string strSize = m_SC.snmpGet(strOid1);

                string strOid2 = strHrStorageAllocationUnits + "." + strIndex;
                string strUnit = m_SC.snmpGet(strOid2);
                Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                // The RamUnit key carries the storage-size value and RamUnitCount carries the
                // allocation-unit value. Consumers of SNMPQueries.RAM must read them in that
                // pairing.
                dict_tmp.Add(RamUnit, strSize);
                dict_tmp.Add(RamUnitCount, strUnit);
                alRAMInfo.Add(dict_tmp);
                bRet = true;

            }

            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanRAMInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRAMInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;


        }

        /// <summary>
        /// Reads one instance of a custom OID and returns true whenever it returns normally. Null,
        /// empty or exception-status values add no row but still return true. The caller's result
        /// therefore shows that a query completed, not that a row was stored.
        /// </summary>
        private bool GenerateMIBInfo(string strMib, string strIndex, ref System.Collections.ArrayList alMIBInfo)
        {
            string strOid;
            string strValue;
            strOid = strMib + "." + strIndex;
            strValue = m_SC.snmpGet(strOid);
            if (string.IsNullOrEmpty(strValue) || strValue.Contains("Org.Snmp.Snmp_pp.SnmpExceptionStatus"))
                return true;
            Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
            dict_tmp.Add("MIBOID", strMib);
            dict_tmp.Add("Index", strIndex);
            // This is a substring test on the configured OID text, leading dot included. Matching
            // values go through ProcessForHex before they are stored.
            if (dict_tmp["MIBOID"].Contains(".1.3.6.1.4.1.11.2.3.9.4.2.1.1.3"))
            {
                strValue = ProcessForHex(strValue);
            }

            dict_tmp.Add("Value", strValue);
            alMIBInfo.Add(dict_tmp);
            return true;
        }


        /// <summary>
        /// Turns space-separated hex bytes into ASCII text, so "41 42 43" gives "ABC" and "0x41
        /// 0x42" gives "AB". The pattern needs at least two bytes separated by single spaces. A
        /// lone "41", or a value with other separators, is returned trimmed but not converted.
        /// </summary>
        private static string ProcessForHex(string hex)
        {
            hex = hex.Trim();
            string ret = "";
            if (Regex.IsMatch(hex, "^((0x)?[a-fA-F0-9]{2}[ ])+((0x)?[a-fA-F0-9]{2})$"))
            {
                string[] parts = hex.Split(' ');
                try
                {
                    byte[] retBytes = new byte[parts.Length];
                    for (int i = 0; i < retBytes.Length; i++)
                    {
                        // Convert.ToByte with base 16 accepts an optional 0x prefix, which the
                        // pattern allows on each byte.
                        retBytes[i] = System.Convert.ToByte(parts[i], 16);
                    }

                    // ASCII decoding replaces any byte above 0x7F with '?'.
                    ret = System.Text.Encoding.ASCII.GetString(retBytes);
                }
                catch (Exception)
                {
                    ret = hex;
                }
            }
            else
                return hex;

            return ret;
        }
        /// <summary>
        /// Runs each custom setting in turn. It returns true once any GenerateMIBInfo call has
        /// completed, even if that call stored no row. A setting whose query throws is logged and
        /// skipped, and rows added by earlier settings stay in the list.
        /// </summary>
        public bool ScanMIBInfo(System.Collections.ArrayList arMIBSettings, out System.Collections.ArrayList alMIBInfo)
        {
            alMIBInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMIBInfo starts for {0}", m_ipaddr.ToString());
            }
            foreach (NAMIBSetting ns in arMIBSettings)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMIBInfo for {0}, mib is {1}, index is {2}", m_ipaddr.ToString(), ns.MIBOID.ToString(), !String.IsNullOrEmpty(ns.Index) ? ns.Index : "null");
                }
                //if Index id null for this mib then we made table query
                try
                {
                    // A null or empty Index means a table walk: every row suffix from getIndex is
                    // read. An empty table adds nothing and leaves bRet as it was.
                    if (String.IsNullOrEmpty(ns.Index))
                    {
                        System.Collections.ArrayList idx;
                        m_SC.getIndex(ns.MIBOID, out idx);
                        foreach (string s1 in idx)
                        {
                            bRet = GenerateMIBInfo(ns.MIBOID, s1, ref alMIBInfo);
                        }
                    }
                    else
                    {
                        bRet = GenerateMIBInfo(ns.MIBOID, ns.Index, ref alMIBInfo);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScanMIBInfo for {0} fail, ex is: {1}, mib is {2}", m_ipaddr.ToString(), ex.ToString(), ns.MIBOID);
                    }
                }

            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMIBInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;
        }

        /// <summary>
        /// Walks the interface table and, for each row, reads admin status, out-octets, index,
        /// description, type, alias and speed, in that order. A failure or exception-status value
        /// in any of these except alias skips the row, as does an empty out-octets value. Admin
        /// status and out-octets are checked but not stored. The method returns true when at least
        /// one row was added.
        /// </summary>
        private bool ScanInterfaceInfo(out System.Collections.ArrayList alIntInfo)
        {
            alIntInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                string strOid, strIndex, strDesc, strType, strAlias, strSpeed, strAdminStatus, strOutOctets;
                System.Collections.ArrayList idx;
                m_SC.getIndex(strIfIndex, out idx);
                foreach (string s1 in idx)
                {
                    try
                    {
                        strOid = strIfAdminStatus + "." + s1;
                        strAdminStatus = m_SC.snmpGet(strOid);
                        // ValidateInterfaceValue throws on exception-status text, and this catch
                        // turns that into skipping the interface.
                        ValidateInterfaceValue(strAdminStatus);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.7 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfOutOctets + "." + s1;
                        strOutOctets = m_SC.snmpGet(strOid);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Verifying strInterfaceIndex [{0}] value of strIntIfOutOctets[{1}] ", s1, strOutOctets);
                        }
                        // Empty out-octets are rejected here before validation, because
                        // ValidateInterfaceValue lets null and empty values pass.
                        if (string.IsNullOrEmpty(strOutOctets))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ScanInterfaceInfo skipping interfaces of index [{0}] that has null strIntIfOutOctets", s1);
                            }
                            continue;
                        }

                        ValidateInterfaceValue(strOutOctets);
                    }
                    catch (Exception ex32)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.16 because, ex is: {1}", m_ipaddr.ToString(), ex32.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfIndex + "." + s1;
                        // The stored Index is the ifIndex value read back, not the suffix s1.
                        // ScanInterfaceInfo64 uses this stored value as its row suffix.
                        strIndex = m_SC.snmpGet(strOid);
                        ValidateInterfaceValue(strIndex);
                    }
                    catch (Exception ex1)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.1 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex1.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfDescr + "." + s1;
                        strDesc = m_SC.snmpGet(strOid, true);

                        ValidateInterfaceValue(strDesc);
                    }
                    catch (Exception ex2)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.2 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex2.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfType + "." + s1;
                        strType = m_SC.snmpGet(strOid);
                        ValidateInterfaceValue(strType);
                    }
                    catch (Exception ex3)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.3 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex3.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfAlias + "." + s1;
                        strAlias = m_SC.snmpGet(strOid);
                        ValidateInterfaceValue(strAlias);

                    }
                    catch (Exception ex4)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} because 1.3.6.1.2.1.2.2.1.18  for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex4.ToString());
                            Logger.DebugFormat("setting interfaces of index [{0}]", s1);
                        }
                        // Alias is the one optional column. A failure leaves an empty string
                        // instead of skipping the interface.
                        strAlias = "";
                    }

                    try
                    {
                        strOid = strIfSpeed + "." + s1;
                        strSpeed = m_SC.snmpGet(strOid);
                        ValidateInterfaceValue(strSpeed);
                    }
                    catch (Exception ex5)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.5 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex5.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Index", strIndex);
                    dict_tmp.Add("Descr", strDesc);
                    dict_tmp.Add("Type", strType);
                    dict_tmp.Add("ifAlias", strAlias);
                    dict_tmp.Add("ifSpeed", strSpeed);
                    alIntInfo.Add(dict_tmp);
                    bRet = true;
                }

            }

            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanInterfaceInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        //between 1.3.6.1.2.1.2.2.1 and 1.3.6.1.2.1.31.1.1.1 they keep the same index therefore we should query all interfaces and just make
        //available those with 64 support
        private bool ScanInterfaceInfo64(System.Collections.ArrayList alIntInfo, out System.Collections.ArrayList alIntInfo64)
        {
            // The input is the INT list from ScanInterfaceInfo. Each row's Index, Type and ifAlias
            // are read with the indexer, so a dictionary lacking any of these keys throws
            // KeyNotFoundException and the whole method returns false.
            alIntInfo64 = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo64 starts for [{0}]", m_ipaddr.ToString());
            }
            try
            {
                string strOid, strName64, strSpeed, strOutOctets;

                foreach (Dictionary<string, string> dict_tmp in alIntInfo) //interfaces available in previous probe
                {
                    string s1 = dict_tmp["Index"];
                    string strType = dict_tmp["Type"];
                    string strAlias = dict_tmp["ifAlias"];
                   
                    try
                    {
                        // A non-empty high-capacity counter without exception-status text decides
                        // whether the interface gets a 64-bit row. Rows failing this check are
                        // skipped.
                        strOid = strIfHCOutOctets + "." + s1;
                        strOutOctets = m_SC.snmpGet(strOid);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("Verifying strInterfaceIndex64 [{0}] value of strIntIfHCOutOctets[{1}] ", s1, strOutOctets);
                        }
                        if (string.IsNullOrEmpty(strOutOctets))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ScanInterfaceInfo64 skipping interfaces of index [{0}] that has null strIntIfOutOctets", s1);
                            }
                            continue;
                        }
                        ValidateInterfaceValue(strOutOctets);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo64 for [{0}] fail because [{1}] for index doesn't exist;, ex is: {2}", m_ipaddr.ToString(), strIfHCOutOctets, ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        strOid = strIfName + "." + s1;
                        // Descr64 takes the interface name column, not the ifDescr value kept in
                        // the 32-bit row.
                        strName64 = m_SC.snmpGet(strOid, true);
                        ValidateInterfaceValue(strName64);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo64 for [{0}] fail because [{1}] for index doesn't exist;, ex is: {2}", m_ipaddr.ToString(), strIfName, ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    try
                    {
                        // Under IF-MIB, the high-speed column counts in units of 1,000,000 bits
                        // per second, so a 10 Gb/s link reads 10000, while ifSpeed in the 32-bit
                        // row is in bits per second.
                        strOid = strIfHighSpeed + "." + s1;
                        strSpeed = m_SC.snmpGet(strOid);
                        ValidateInterfaceValue(strSpeed);
                    }
                    catch (Exception ex5)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.5 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex5.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", s1);
                        }
                        continue;
                    }

                    Dictionary<string, string> dict_tmp64 = new Dictionary<string, string>();
                   
                    dict_tmp64.Add("Index64", s1);
                    dict_tmp64.Add("ifAlias64", strAlias);
                    dict_tmp64.Add("Type64", strType);                    
                    dict_tmp64.Add("Descr64", strName64);
                    dict_tmp64.Add("ifSpeed64", strSpeed);
                    
                    alIntInfo64.Add(dict_tmp64);
                    bRet = true;
                }

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanInterfaceInfo64 for [{0}] fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo64 ends for {0}, success is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        /// <summary>
        /// Throws when the value contains the library's exception-status text anywhere, ignoring
        /// case. Null and empty values pass without an exception, so callers that must reject empty
        /// values test for that first.
        /// </summary>
        private void ValidateInterfaceValue(string value)
        {
            string strValue = "Org.Snmp.Snmp_pp.SnmpExceptionStatus";
            if (!string.IsNullOrEmpty(value) && value.IndexOf(strValue, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ValidateInterfaceValue returned an exception for {0} for a value, ret is {1}", m_ipaddr.ToString(), value);
                }
                throw new Exception("SNMP library has returned an exception as a value, throwing exception");
            }
        }

        /// <summary>
        /// Walks the controller-name column and tries the name and number gets separately for each
        /// row, falling back to "Unknown" for either. A row is added only when at least one get
        /// succeeded, so no row has both fields "Unknown". A failure outside the per-row tries is
        /// logged, and the method returns bRet, so rows already found still count as success.
        /// </summary>
        public bool ScanRaidInfo(out System.Collections.ArrayList alRaidInfo)
        {
            alRaidInfo = new System.Collections.ArrayList();
            bool bRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRaidInfo starts for {0}", m_ipaddr.ToString());
            }

            try
            {
                System.Collections.ArrayList idx;
                m_SC.getIndex(strRAIDControlName, out idx);
                foreach (string s1 in idx)
                {
                    bool controllerFound = false, serialNumberFound = false;
                    string strController = null, strSerialNumber = null;
                    try
                    {
                        strController = m_SC.snmpGet(strRAIDControlName + '.' + s1);
                        controllerFound = true;
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanRaidInfo:controller name for {0} fail, index is {1}, exception is {2}", m_ipaddr.ToString(),
                                s1, ex.ToString());
                        }
                        strController = "Unknown";

                    }
                    try
                    {
                        strSerialNumber = m_SC.snmpGet(strRAIDNumber + '.' + s1);
                        serialNumberFound = true;
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanRaidInfo:serial number for {0} fail, index is {1}, exception is {2}", m_ipaddr.ToString(),
                                s1, ex.ToString());
                        }
                        strSerialNumber = "Unknown";
                    }

                    if (controllerFound || serialNumberFound)
                    {
                        Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                        dict_tmp.Add("controllername", strController);
                        dict_tmp.Add("serialnumber", strSerialNumber);

                        alRaidInfo.Add(dict_tmp);
                        bRet = true;
                    }
                }

            }

            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanRaidInfo:serial number for {0} fail, exception is {1}", m_ipaddr.ToString(), ex.ToString());
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRaidInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;
        }

        /// <summary>
        /// Runs the interface, 64-bit interface, custom MIB and RAID scans in that order. Each
        /// successful list is added with Dictionary.Add, so snmpResults must not already hold INT,
        /// INT64, MIB or RAID, or Add throws ArgumentException. The method returns true when the
        /// INT, MIB or RAID scan succeeded. INT64 only adds data and never changes the result.
        /// </summary>
        public bool ScanIMR(ref Dictionary<SNMPQueries, System.Collections.ArrayList> snmpResults)
        {

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanIMR starts for {0}", m_ipaddr.ToString());
            }
            bool bRet = false, tmpbRet = false;

            System.Collections.ArrayList temp;
            tmpbRet = ScanInterfaceInfo(out temp);
            System.Collections.ArrayList temp64;
            bool tmpbRet64;
            if (tmpbRet)
            {
                bRet = true;
                snmpResults.Add(SNMPQueries.INT, temp);

                //Interface 64
                tmpbRet64 = ScanInterfaceInfo64(temp, out temp64);
                if (tmpbRet64)
                    snmpResults.Add(SNMPQueries.INT64, temp64);

            }



            // A null custom list skips the MIB scan entirely and leaves bRet to the other scans.
            if (m_miboids != null)
            {
                System.Collections.ArrayList alMibTmp;
                tmpbRet = ScanMIBInfo(m_miboids, out alMibTmp);
                if (tmpbRet)
                {
                    snmpResults.Add(SNMPQueries.MIB, alMibTmp);
                }
                bRet |= tmpbRet;
            }


            System.Collections.ArrayList alRaid;
            tmpbRet = ScanRaidInfo(out alRaid);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.RAID, alRaid);
            }

            bRet |= tmpbRet;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanIMR ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }


        /// <summary>
        /// Adds one row per entry of the name column, with ccmName and ccmVersion read at the same
        /// suffix. The Index key holds the name value, not the suffix. Because bRet is also set
        /// after the loop, an empty table returns true with an empty list. A failure part-way
        /// returns true with the rows gathered so far. A failure before the first row returns
        /// false.
        /// </summary>
        public bool ScanCUCMInfo(out System.Collections.ArrayList alCUCMInfo)
        {
            bool bRet = false;
            alCUCMInfo = new System.Collections.ArrayList();

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCUCMInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                System.Collections.ArrayList tmpAlCUCMNames;
                m_SC.getIndex(strCUCMccmName, out tmpAlCUCMNames);
                foreach (string s1 in tmpAlCUCMNames)
                {
                    bRet = true;
                    string strCUCMccmName1, strCUCMccmVersion1;
                    strCUCMccmName1 = strCUCMccmName + '.' + s1;
                    string CUCMInfoName = m_SC.snmpGet(strCUCMccmName1, true);
                    strCUCMccmVersion1 = strCUCMccmVersion + '.' + s1;
                    string CUCMInfoVersion = m_SC.snmpGet(strCUCMccmVersion1);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Index", CUCMInfoName);
                    dict_tmp.Add("ccmName", CUCMInfoName);
                    dict_tmp.Add("ccmVersion", CUCMInfoVersion);
                    alCUCMInfo.Add(dict_tmp);
                }
                bRet = true;

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanCUCMInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return bRet;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCUCMInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }
        /// <summary>
        /// Adds one row per entry of the entity model column, with the serial number and
        /// manufacturer read at the same suffix. The Index key holds the suffix. An empty table
        /// returns true with an empty list, a failure after some rows returns true with those rows,
        /// and a failure before the first row returns false.
        /// </summary>
        public bool ScanPhyEntityInfo(out System.Collections.ArrayList alPhyEntityInfo)
        {
            bool bRet = false;
            alPhyEntityInfo = new System.Collections.ArrayList();

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanPhyEntityInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                System.Collections.ArrayList alPhyEntityTemp;
                m_SC.getIndex(strPhyEntityModel, out alPhyEntityTemp);
                foreach (string s1 in alPhyEntityTemp)
                {
                    bRet = true;
                    string strPhyEntityModel1, strPhyEntitySerial1, strPhyEntityManufacturer1;
                    strPhyEntityModel1 = strPhyEntityModel + '.' + s1;
                    string PhyEntityInfoModel = m_SC.snmpGet(strPhyEntityModel1, true);
                    strPhyEntitySerial1 = strPhyEntitySerial + '.' + s1;
                    string PhyEntityInfoSerial = m_SC.snmpGet(strPhyEntitySerial1);
                    strPhyEntityManufacturer1 = strPhyEntityManufacturer + '.' + s1;
                    string PhyEntityInfoManufacturer = m_SC.snmpGet(strPhyEntityManufacturer1);
                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("Index", s1);
                    dict_tmp.Add("Model", PhyEntityInfoModel);
                    dict_tmp.Add("Serialnumber", PhyEntityInfoSerial);
                    dict_tmp.Add("Manufacturer", PhyEntityInfoManufacturer);
                    alPhyEntityInfo.Add(dict_tmp);
                }
                bRet = true;

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanPhyEntityInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return bRet;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanPhyEntityInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        /// <summary>
        /// Adds one row per entry of the battery connection column. batteryindex holds that
        /// column's value and controllerindex holds the controller-number value read at the same
        /// suffix. The return rules match ScanPhyEntityInfo: true for an empty table or after
        /// partial rows, and false only when the failure comes before the first row.
        /// </summary>
        public bool ScanDellRaidControllerBatteryInfo(out System.Collections.ArrayList alDellRaidControllerBatteryInfo)
        {
            bool bRet = false;
            alDellRaidControllerBatteryInfo = new System.Collections.ArrayList();

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanDellRaidControllerBatteryInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                System.Collections.ArrayList tmpAlDellBatteryController;
                m_SC.getIndex(strDellBatteryConnectionNumber, out tmpAlDellBatteryController);
              
                Logger.Debug("ScanDellRaidControllerBatteryInfo using " + strDellBatteryConnectionNumber);
                foreach (string s1 in tmpAlDellBatteryController)
                {
                    Logger.Debug("ScanDellRaidControllerBatteryInfo strDellBatteryConnectionIndex [" + s1 + " ]");
                    bRet = true;

                    string strDellBatteryConnectionNumber1 = strDellBatteryConnectionNumber + '.' + s1;
                    string dellBatteryConnectionNumber = m_SC.snmpGet(strDellBatteryConnectionNumber1, true);

                    string strDellBatteryControllerNumber1 = strDellBatteryControllerNumber + '.' + s1;
                    string dellBatteryControllerNumber = m_SC.snmpGet(strDellBatteryControllerNumber1, true);

                    Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                    dict_tmp.Add("batteryindex", dellBatteryConnectionNumber);
                    dict_tmp.Add("controllerindex", dellBatteryControllerNumber);
                    alDellRaidControllerBatteryInfo.Add(dict_tmp);
                    Logger.Debug("ScanDellRaidControllerBatteryInfo strDellBatteryConnectionIndex [" + s1 + " ] alDellRaidControllerBatteryInfo.Count [ " + alDellRaidControllerBatteryInfo.Count + "]" );
                }
                bRet = true;

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanDellRaidControllerBatteryInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return bRet;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanDellRaidControllerBatteryInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;
        }

        /// <summary>
        /// Reports the settings the client was built with, not data from the device: it makes no
        /// snmpGet or getIndex call. Version 3 rows carry user, context, auth and encryption types
        /// and passwords, timeout, retry and port. Version 1 and 2 rows carry community, timeout,
        /// retry and port. Every row also carries the version key.
        /// </summary>
        public bool ScanSnmpDiscoveryResult(out System.Collections.ArrayList alSnmpDiscoveryResult)
        {
            bool bRet = false;
            alSnmpDiscoveryResult = new System.Collections.ArrayList();

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSnmpDiscoveryResult starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                // bRet is set before the config is read, but an exception part-way through
                // returns false.
                bRet = true;

                string snmpVersion = m_SC.Cfg.SnmpVersion;
                string strCommunity, strTimeout, strRetry, strV3Port, strV3UserName, strV3ContextName, strV3AuthType, strV3AuthPassword, strV3EncryptionType, strV3EncryptionPassword;


                Dictionary<string, string> dict_tmp = new Dictionary<string, string>();
                // A null version string makes Equals throw, which the catch turns into false. Any
                // version other than "1", "2" or "3" yields a row holding only the version key.
                if (snmpVersion.Equals("3"))
                {
                    //v3 case
                    strV3UserName = m_SC.Cfg.V3.SnmpV3UserName;
                    dict_tmp.Add("userName", strV3UserName);
                    strV3ContextName = m_SC.Cfg.V3.SnmpContextName;
                    dict_tmp.Add("contextName", strV3ContextName);
                    strV3AuthType = m_SC.Cfg.V3.SnmpV3AuthTypeStr;
                    dict_tmp.Add("authType", strV3AuthType);
                    strV3AuthPassword = m_SC.Cfg.V3.SnmpV3AuthPassword;
                    dict_tmp.Add("authPassword", strV3AuthPassword);
                    strV3EncryptionType = m_SC.Cfg.V3.SnmpV3EncryptionTypeStr;
                    dict_tmp.Add("encryptionType", strV3EncryptionType);
                    strV3EncryptionPassword = m_SC.Cfg.V3.SnmpV3EncryptionPassword;
                    dict_tmp.Add("encryptionPassword", strV3EncryptionPassword);
                    strTimeout = m_SC.Cfg.V3.SnmpV3Timeout.ToString();
                    dict_tmp.Add("timeout", strTimeout);
                    strRetry = m_SC.Cfg.V3.SnmpV3Retry.ToString();
                    dict_tmp.Add("retry", strRetry);
                    strV3Port = m_SC.Cfg.V3.SnmpV3Port.ToString();
                    dict_tmp.Add("port", strV3Port);

                }
                else if (snmpVersion.Equals("1") || snmpVersion.Equals("2"))
                {
                    //v1/v2 case
                    strCommunity = m_SC.Cfg.V2V1.ReadCommunityString;
                    dict_tmp.Add("community", strCommunity);
                    strTimeout = m_SC.Cfg.V2V1.DefaultTimeout.ToString();
                    dict_tmp.Add("timeout", strTimeout);
                    strRetry = m_SC.Cfg.V2V1.DefaultTries.ToString();
                    dict_tmp.Add("retry", strRetry);
                    strV3Port = m_SC.Cfg.V2V1.Port.ToString();
                    dict_tmp.Add("port", strV3Port);

                }
                dict_tmp.Add("version", snmpVersion);
                alSnmpDiscoveryResult.Add(dict_tmp);
                bRet = true;

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanSnmpDiscoveryResult for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSnmpDiscoveryResult ends for {0}, ret is {1}", m_ipaddr.ToString(), bRet.ToString());
            }
            return bRet;

        }

        /// <summary>
        /// Runs eleven scans in a fixed order, from MAC to SNMPSUCCESS. Each runs regardless of the
        /// others' results, and each successful list is added with Dictionary.Add, so the caller's
        /// dictionary must not already hold those keys. The method returns true if any scan
        /// succeeded. Because the final scan only reads the stored configuration, a true result
        /// alone does not show that the device answered.
        /// </summary>
        public bool ScanAsset(ref Dictionary<SNMPQueries, System.Collections.ArrayList> snmpResults)
        {
            bool bRet = false;
            System.Collections.ArrayList alOSInfo, alCPUInfo, alMADInfo, alLDInfo, alSWInfo, alRAMInfo, alCUCMInfo, alPhyEntityInfo, alDellRaidControllerBatteryInfo, alSnmpDiscoveryResult;
            System.Collections.ArrayList alMACInfo;
            bool tmpbRet = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("{0} SNMP ScanAsset started", m_ipaddr.ToString());
            }
            tmpbRet = ScanMACAddress(out alMACInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.MAC, alMACInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanOSInfo(out alOSInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.OS, alOSInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanCpuInfo(out alCPUInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.CPU, alCPUInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanMADInfo(out alMADInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.MAD, alMADInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanLDInfo(out alLDInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.LD, alLDInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanSWInfo(out alSWInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.SW, alSWInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanRAMInfo(out alRAMInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.RAM, alRAMInfo);
            }
            bRet |= tmpbRet;
            
                // No application scan runs for SNMP devices, and no matching key exists in
                // SNMPQueries. This block only logs that fact.
                if (Logger != null && Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanAppInfo isn't available for SNMP devices, {0}", m_ipaddr.ToString());
            }

            tmpbRet = ScanCUCMInfo(out alCUCMInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.CUCM, alCUCMInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanPhyEntityInfo(out alPhyEntityInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.PHYENTITY, alPhyEntityInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanDellRaidControllerBatteryInfo(out alDellRaidControllerBatteryInfo);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.DELLRAIDCONTROLLERBATTERY, alDellRaidControllerBatteryInfo);
            }
            bRet |= tmpbRet;

            tmpbRet = ScanSnmpDiscoveryResult(out alSnmpDiscoveryResult);
            if (tmpbRet)
            {
                snmpResults.Add(SNMPQueries.SNMPSUCCESS, alSnmpDiscoveryResult);
            }
            bRet |= tmpbRet;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("{0} SNMP ScanAsset ended, status {1}", m_ipaddr.ToString(), bRet ? "OK" : "NOK");
            }
            return bRet;
        }

    }
}
