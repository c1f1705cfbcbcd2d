/*
 * Implements the ISnmpClient operations over SNMPv3. Each call builds SNMPRequest objects from the
 * shared SNMPV3Config and sends them through an SNMPManager that the call opens and disposes.
 * Every request goes through fillAndCheckDefaultSNMPV3, or its quieter twin for later GETNEXT
 * steps. That filler copies target, port, retries, timeout and credentials from cfg, and derives
 * the security level through authPrivToUse, checkAuthType and checkEncryptType. snmpGet, get and
 * updateTargetIndex send GET requests, while lookupTargetValue and getIndex walk a subtree with
 * GETNEXT requests capped at 5000 steps. Responses pass through oidValidator, whose
 * GenericException callers turn into InvalidParameterException or, in updateTargetIndex, into a
 * fresh search for the index by value.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using ValteMex.Net.SNMP;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;


using Org.Snmp.Snmp_pp;

namespace dradaria.agent.module.snmp.v3support
{
    /// <summary>
    /// SNMPv3 implementation of ISnmpClient bound to one configuration, which is set in the
    /// constructor; every method that sends requests opens its own SNMPManager in a using block.
    /// </summary>
    public class SnmpV3Client : ISnmpClient
    {
        /// <summary>
        /// Shared by all instances; most request and response details are written at Info or Debug
        /// level, and the IsXEnabled checks only skip building the messages.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(SnmpClientV3Support)));

        /// <summary>
        /// Read only by getSystemUptime for its error log and exception text; requests take their
        /// address from cfg.TargetUri instead.
        /// </summary>
        private String targetUri { get; set; }
        public SNMPQueryType v3Type { get; set; }

        /// <summary>
        /// Source of address, port, retries, timeout and credentials for every request built by the
        /// two fill methods; the constructor replaces the initializer's instance.
        /// </summary>
        private SNMPV3Config cfg = new SNMPV3Config();

        /// <summary>
        /// Keeps only the V3 section of the supplied configuration; authPrivToUse and both fill
        /// methods read cfg on every request, so it has to be non-null.
        /// </summary>
        public SnmpV3Client(SnmpConfigV3Support config)
        {
            cfg = config.V3;
        }

        /// <summary>This method is not implemented in v3 client yet
        ///
        /// </summary>
        public void getBulk(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
        {
        }
            
        /// <summary>
        /// Finds the table index whose column value equals targetValue by walking the column under
        /// oidString with GETNEXT, one OID per request, and returns the index suffix of the first
        /// match. Returns null when the walk leaves the subtree or after 5000 steps without a
        /// match.
        /// </summary>
        public string lookupTargetValue(string oidString, string targetValue)
        {
            // Disposed when the method returns or throws, including the early returns inside the
            // loop.
            using (SNMPManager manager = new SNMPManager())
            {
            // Stays null unless a matching row is found, so every exit that does not match returns
            // null.
            string targetIdx = null; 
            Logger.InfoFormat("SnmpClient lookupTargetValue targetValue [{0}]", targetValue);
            SNMPRequest request = new SNMPRequest();
            // The first request uses the verbose filler; later steps use
            // fillAndCheckDefaultSNMPV3LessVerbose, which omits the credential summary from the
            // log.
            fillAndCheckDefaultSNMPV3(request, ValteMex.Net.SNMP.SNMPQueryType.GETNEXT);
            // rootOid is the dot-free form used for the prefix test below, while oidString keeps
            // its original form for computing the index offset.
            String rootOid = trimming(oidString);
            request.OIDs.Add(rootOid);
            String nextOID = null;
            String trimmedNextOID = null;
            String v3returnedVal = null;
            int steps = 0;
            // Caps the walk at 5000 GETNEXT requests, so an agent that keeps answering inside the
            // subtree still ends the loop.
            while (steps < 5000)
            {
                try
                {

                    SNMPResponse responseSyncGetNext = manager.Query(request);
                    Logger.InfoFormat("lookupTargetValue SnmpClient returned timestamp [{0}] error [{1}] errordescription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);
                    // Only the last varbind is read; the request carries one OID, so this is the
                    // successor of the OID that was sent.
                    nextOID = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID;
                    trimmedNextOID = trimming(nextOID);
                    Logger.InfoFormat("nextOID [{0}]  trimmedNextOID [{1}] trimmedrootOid[{2}] ", nextOID, trimmedNextOID, rootOid);
                    v3returnedVal = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].Value;


                    // The value text is compared with these literal marker strings; either one
                    // raises GenericException, which the first catch below converts.
                    switch (v3returnedVal)
                    {
                        case "OID_TYPE_NOSUCHOBJECT":
                            throw new GenericException("SNMPV3 Exception OID_TYPE_NOSUCHOBJECT.");
                            

                        case "OID_TYPE_NOSUCHINSTANCE":
                            throw new GenericException("SNMPV3 Exception OID_TYPE_NOSUCHINSTANCE.");
                           
                    }


                    // A nonzero library error ends the walk. The exception is error number 31033
                    // with zero SNMP error status and index: it is only logged, and the response
                    // is used as is.
                    if ((responseSyncGetNext.ErrorNumber) != 0)
                    {
                        Logger.InfoFormat("SNMPV3Client.lookupTargetValue() responseSyncGetNext.SNMPErrorStatus   [{0}] ", responseSyncGetNext.SNMPErrorStatus);
                        Logger.InfoFormat("SNMPV3Client.lookupTargetValue() responseSyncGetNext.SNMPErrorIndex    [{0}] ", responseSyncGetNext.SNMPErrorIndex);
                        Logger.InfoFormat("SNMPV3Client.lookupTargetValue() responseSyncGetNext.ErrorNumber       [{0}] ", responseSyncGetNext.ErrorNumber);

                        if (responseSyncGetNext.ErrorNumber == 31033 && responseSyncGetNext.SNMPErrorStatus == 0 && responseSyncGetNext.SNMPErrorIndex == 0)
                        {
                            Logger.InfoFormat("responseSyncGetNext.ErrorNumber =31033, Status and Index is zero ignoring the error");
                        }
                        else
                        {
                            // Caught by the general catch below and rethrown with a second "SNMP
                            // exception with Error:" prefix.
                            throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
                        }
                    }

                    // Leaving the subtree means no row matched. The test is a plain text prefix on
                    // the dotted string, so root 1.3.6.1.2.1.2.2.1.1 also prefixes
                    // 1.3.6.1.2.1.2.2.1.10.3.
                    if (!trimmedNextOID.StartsWith(rootOid))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("LookupTargetValue : Could not find a target index for target value: {0}", targetValue);
                        }
                        // targetIdx is still null here.
                        return targetIdx;
                    }

                    // A missing value is treated as empty text, so the Trim and the comparison
                    // below do not dereference null.
                    if (String.IsNullOrEmpty(v3returnedVal))
                    {
                        v3returnedVal = "";
                    }

                    // Exact, case-sensitive comparison against the value with surrounding
                    // whitespace removed; targetValue itself is not trimmed.
                    if (targetValue.Equals(v3returnedVal.Trim()))
                    {
						// Uses the OID text as the library returned it, not the dot-trimmed copy.
						string foundOID= (responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID).ToString();
                        // Strips the column prefix by length. oidString ".1.3.6.1.2.1.2.2.1.2" has
                        // 20 characters, so a found OID "1.3.6.1.2.1.2.2.1.2.7" gives
                        // Substring(20) = "7". Its leading dot takes the place of the separator.
                        if (oidString.StartsWith("."))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("LookupTargetValue : dot detected: {0}", oidString);
                            }

                            targetIdx = foundOID.Substring(oidString.Length);
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("LookupTargetValue : discoveredIdx: {0}", targetIdx);
                            }
                        }
                        else
                        {
                            // Without a leading dot the +1 skips the separator:
                            // "1.3.6.1.2.1.2.2.1.2" (19 characters) and "1.3.6.1.2.1.2.2.1.2.7"
                            // give Substring(20) = "7".
                            targetIdx = foundOID.Substring(oidString.Length + 1);
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("LookupTargetValue : discoveredIdx: {0}", targetIdx);
                            }
                        }
                        return targetIdx;
                    }

                    // A fresh request per step carries only the OID just returned, so each GETNEXT
                    // continues from the previous answer.
                    request = new SNMPRequest();
                    fillAndCheckDefaultSNMPV3LessVerbose(request, ValteMex.Net.SNMP.SNMPQueryType.GETNEXT);
                    request.OIDs.Add(trimmedNextOID);
                    Logger.InfoFormat("lookupTargetValue nextOID [{0}]", trimmedNextOID);

                }
                catch (GenericException oidNotFound)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("updateTargetIndex : NosuchName" + oidNotFound);
                    }
                    // Nosuch markers become InvalidParameterException with the INVALID_PARAM
                    // prefix; being thrown from a catch block, it is not caught again by the
                    // general handler.
                    throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + oidNotFound.Message);
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Exception[{0}]", e);
                    }

                    // Any other failure, including the error-number Exception above, is rethrown
                    // as a plain Exception that keeps only the message text; the original is not
                    // attached as inner exception.
                    throw new Exception("SNMP exception with Error: " + e.Message);
                }
                // Reached only when the step neither returned nor threw.
                steps++;
            }
            if (Logger.IsWarnEnabled)
            {
                Logger.Warn("lookupTargetValue: Look up routine has looped 5000 times, failed to find idx for value: " + targetValue);
            }
            // A walk cut off at the cap and a walk that left the subtree both return null; only
            // the warning tells them apart.
            return targetIdx;
            }
        }

        /// <summary>
        /// Confirms or recovers the index of the row holding targetValue. An empty index triggers a
        /// search by value; otherwise a GET on rootOid.targetIdx checks that the instance exists,
        /// and a nosuch answer triggers a new search. A successful GET keeps targetIdx without
        /// comparing the returned value with targetValue.
        /// </summary>
        public string updateTargetIndex(string rootOid, string targetIdx, string targetValue)
        {
            using (SNMPManager manager = new SNMPManager())
            {
            Logger.InfoFormat("SnmpClient updateTargetIndex  rootOid [{0}] targetIdx [{1}] targetValue [{2}] ", rootOid, targetIdx, targetValue);
            // With a null targetValue no request is sent, and the given targetIdx is returned
            // unchanged.
            if (targetValue != null)
            {
                // Built before the empty check, so with no index it holds "rootOid." and goes
                // unused.
                StringBuilder sb = new StringBuilder(rootOid);
                sb.Append(".").Append(targetIdx);
                Logger.InfoFormat("TargetIndex is [{0}] ", targetIdx);
                try
                {

                    if (targetIdx == null || string.IsNullOrEmpty(targetIdx))
                    {
                        // lookupTargetValue opens its own SNMPManager, separate from the one held
                        // here, and may return null.
                        targetIdx = lookupTargetValue(rootOid, targetValue);
                    }
                    else
                    {
                        // The dot-trimmed instance OID: root ".1.3.6.1.2.1.2.2.1.2" with index "4"
                        // gives "1.3.6.1.2.1.2.2.1.2.4".
                        String trimmed = trimming(sb.ToString());
                        Logger.InfoFormat("SnmpClient snmpGet   trimmed [{0}]", trimmed);
                        SNMPRequest request = new SNMPRequest();
                        fillAndCheckDefaultSNMPV3(request, ValteMex.Net.SNMP.SNMPQueryType.GET);
                        request.OIDs.Add(trimmed);
                        // One GET for the full instance OID; the returned value is only logged.
                        SNMPResponse responseSyncGetNext = manager.Query(request);

                        Logger.InfoFormat("SnmpClient returned timestamp [{0}] errornumber [{1}] count [{2}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.OIDs.Count);

                        foreach (COID each_oid in responseSyncGetNext.OIDs)
                        {
                            Logger.InfoFormat("OID [{0}] Value [{1}] ValueType [{2}] oid.Value.ToString [{3}]", each_oid.OID.ToString(), each_oid.Value, each_oid.ValueType, each_oid.Value.ToString());
                            // Throws GenericException for NOSUCHOBJECT or NOSUCHVALUE types, which
                            // sends control to the search by value in the catch below.
                            oidValidator(each_oid);
                            
                            each_oid.Value.ToString();

                        }




                        // Checked after the varbind loop, so a nosuch type takes effect before any
                        // library error number.
                        if ((responseSyncGetNext.ErrorNumber) != 0)
                        {
                            Logger.InfoFormat("SNMPV3Client.updateTargetIndex() responseSyncGetNext.SNMPErrorStatus   [{0}] ", responseSyncGetNext.SNMPErrorStatus);
                            Logger.InfoFormat("SNMPV3Client.updateTargetIndex() responseSyncGetNext.SNMPErrorIndex    [{0}] ", responseSyncGetNext.SNMPErrorIndex);
                            Logger.InfoFormat("SNMPV3Client.updateTargetIndex() responseSyncGetNext.ErrorNumber       [{0}] ", responseSyncGetNext.ErrorNumber);

                            if (responseSyncGetNext.ErrorNumber == 31033 && responseSyncGetNext.SNMPErrorStatus == 0 && responseSyncGetNext.SNMPErrorIndex == 0)
                            {
                                Logger.InfoFormat("responseSyncGetNext.ErrorNumber =31033, Status and Index is zero ignoring the error");
                            }
                            else
                            {
                                throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
                            }
                        }
                    }
                }
                catch (GenericException oidNotFound)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("Generic is thrown from oid validator lookuptagret index is required:" + oidNotFound);
                    }

                    // With a target value, a missing instance is answered by searching the table
                    // again; the new index is returned and may be null if nothing matches.
                    if (!String.IsNullOrEmpty(targetValue))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("updateTargetIndex : Target Index is not Invalid - search Index");
                        }
                        targetIdx = lookupTargetValue(rootOid, targetValue);

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("updateTargetIndex : New Target Index is : {0}", targetIdx);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("updateTargetIndex : NosuchName" + oidNotFound);
                        }
                        // Without a value to search for, the missing instance is reported as an
                        // invalid parameter.
                        throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + oidNotFound.Message);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Exception[{0}]", e);
                    }

                    // Other failures lose their type and are rethrown as plain Exception. This
                    // includes exceptions from the nested lookupTargetValue that are not
                    // GenericException.
                    throw new Exception("SNMP exception with Error: " + e.Message);
                }
            }
            return targetIdx;
            }
        }

        /// <summary>
        /// Refreshes every variable in oidToKeyHash at the given row index by delegating to get;
        /// the log line is the only addition.
        /// </summary>
        public void updateVariables(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
        {
            Logger.InfoFormat("SnmpClient updateVariables targetIndex [{0}] ", targetIndex);
            get(snmpVarList, oidToKeyHash, targetIndex);
        }

        /// <summary>
        /// Collects the index suffix of every instance under rootOid into a new ArrayList by a
        /// GETNEXT walk, in the order the agent returns them. Stops at the first OID outside the
        /// subtree or after 5000 steps, and throws on nosuch answers or library errors.
        /// </summary>
        public void getIndex(string rootOid, out ArrayList  strALIndex)
        {
            using (SNMPManager manager = new SNMPManager())
            {
            // Assigned before any request, so a walk whose first answer is already outside the
            // subtree leaves an empty list.
            strALIndex = new ArrayList();
            Logger.InfoFormat("SnmpClient getIndex rootOid [{0}]", rootOid);
            SNMPRequest request = new SNMPRequest();
            fillAndCheckDefaultSNMPV3(request, ValteMex.Net.SNMP.SNMPQueryType.GETNEXT);
            String baseOID = trimming(rootOid);
            request.OIDs.Add(baseOID);
            String nextOID = null;
            String trimmedNextOID = null;
            int steps = 0;
            String v3returnedVal = null;
            // Same 5000-request cap as lookupTargetValue.
            while (steps < 5000)
            {
                try
                {


                    SNMPResponse responseSyncGetNext = manager.Query(request);
                    Logger.InfoFormat("getIndex SnmpClient returned timestamp [{0}] error [{1}] errordescription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);
                    nextOID = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID;
                    trimmedNextOID = trimming(nextOID);
                    Logger.InfoFormat("nextOID [{0}]  trimmedNextOID [{1}] trimmedrootOid[{2}] ", nextOID, trimmedNextOID, baseOID);
                    // The value is inspected only for the nosuch marker strings; the walk collects
                    // OIDs, not values.
                    v3returnedVal = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].Value;

                    Logger.InfoFormat("v3returnedVal is [{0}] ", v3returnedVal);


                    Logger.InfoFormat("about to clear [{0}] rootOid [{1}]", request.OIDs.Count, rootOid);
                    // The cleared request is replaced by a new object below before the next query.
                    request.OIDs.Clear();
                    Logger.InfoFormat("nextOID [{0}] ", nextOID);


                    switch (v3returnedVal)
                    {
                        case "OID_TYPE_NOSUCHOBJECT":
                            throw new GenericException("SNMPV3 Exception OID_TYPE_NOSUCHOBJECT.");


                        case "OID_TYPE_NOSUCHINSTANCE":
                            throw new GenericException("SNMPV3 Exception OID_TYPE_NOSUCHINSTANCE.");

                    }


                    // Same error-number rule as lookupTargetValue: only error 31033 with zero
                    // status and index is tolerated.
                    if ((responseSyncGetNext.ErrorNumber) != 0)
                    {
                        Logger.InfoFormat("SNMPV3Client.getIndex() responseSyncGetNext.SNMPErrorStatus   [{0}] ", responseSyncGetNext.SNMPErrorStatus);
                        Logger.InfoFormat("SNMPV3Client.getIndex() responseSyncGetNext.SNMPErrorIndex    [{0}] ", responseSyncGetNext.SNMPErrorIndex);
                        Logger.InfoFormat("SNMPV3Client.getIndex() responseSyncGetNext.ErrorNumber       [{0}] ", responseSyncGetNext.ErrorNumber);

                        if (responseSyncGetNext.ErrorNumber == 31033 && responseSyncGetNext.SNMPErrorStatus == 0 && responseSyncGetNext.SNMPErrorIndex == 0)
                        {
                            Logger.InfoFormat("responseSyncGetNext.ErrorNumber =31033, Status and Index is zero ignoring the error");
                        }
                        else
                        {
                            throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
                        }
                    }

                    // The index is the text after the base and its separator dot: base
                    // "1.3.6.1.2.1.2.2.1.1" (19 characters) and "1.3.6.1.2.1.2.2.1.1.12" give
                    // "12". The same text-prefix test as in lookupTargetValue applies.
                    if (trimmedNextOID.StartsWith(baseOID))
                    {
                        Logger.InfoFormat("adding index [{0}]", trimmedNextOID.Substring(baseOID.Length + 1));
                        strALIndex.Add(trimmedNextOID.Substring(baseOID.Length + 1));
                        Logger.InfoFormat("strALIndex.count [{0}]", strALIndex.Count);
                    }
                    else
                    {
                        Logger.InfoFormat("no index to add");
                        // Normal end of the walk; the first OID outside the subtree is not added.
                        return;
                    }

                    // Each step sends a new request that contains only the last OID returned.
                    request = new SNMPRequest();
                    fillAndCheckDefaultSNMPV3LessVerbose(request, ValteMex.Net.SNMP.SNMPQueryType.GETNEXT);
                    request.OIDs.Add(trimmedNextOID);

                    Logger.InfoFormat("getIndex nextOID [{0}]", trimmedNextOID);

                }
                catch (GenericException oidNotFound)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("updateTargetIndex : NosuchName" + oidNotFound);
                    }
                    // Nosuch answers end the walk as InvalidParameterException, and the indexes
                    // collected so far are not returned.
                    throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + oidNotFound.Message);
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Exception[{0}]", e);
                    }

                    throw new Exception("SNMP exception with Error: " + e.Message);
                }
                steps++;
            }
            // After 5000 steps the method returns with the 5000 indexes gathered so far; only this
            // warning marks the cut.
            if (Logger.IsWarnEnabled)
            {
                Logger.Warn("getIndex: Look up routine has looped 5000 times, failed to find idx for OID: " + baseOID);
            }
            }
        }

        /// <summary>
        /// True when every character code lies between 32 and 127 inclusive, so control characters
        /// and anything above 127 make it false. An empty string gives true, and so does null,
        /// because its exception is swallowed.
        /// </summary>
        public static bool isPrintableASCII(String str)
        {
            bool printable = true;

            try
            {
                printable = str.All(b => b >= 32 && b <= 127);
            }
            catch (Exception)
            {

            }

            return printable;
        }


        /// <summary>
        /// Sends one GET per OID key in oidToKeyHash, appending ".targetIndex" when an index is
        /// given. Stores type and value into the SnmpVariable that snmpVarList holds under the
        /// key's mapped name. The first failing OID aborts the loop, and variables updated before
        /// it keep their new values.
        /// </summary>
        public void get(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
        {
            using (SNMPManager manager = new SNMPManager())
            {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("SNMPV3Client.get Starting Get operation for all oidToKeyHash.count  [{0}]", oidToKeyHash.Count);
            }
            Logger.DebugFormat("SnmpClient targetIndex [{0}]", targetIndex);
            String name = "";
            string value = "";

            // Logging pass only; it sends nothing.
            foreach (DictionaryEntry each_key in oidToKeyHash)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("SNMPV3Client.get oidToKeyHash.key [{0}]", each_key.Key);
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("SNMPV3Client.get oidToKeyHash.key [{0}]", each_key.Value);
                }
            }

                // Keys are cast to String by the foreach, so every key in oidToKeyHash has to be a
                // string OID.
                foreach (String each_key in oidToKeyHash.Keys)
                {



                    SNMPRequest request = new SNMPRequest();
                    // A new request per OID, so each variable is fetched in its own round trip.
                    fillAndCheckDefaultSNMPV3(request, ValteMex.Net.SNMP.SNMPQueryType.GET);
                    Oid requestOid = null;

                    // Key "1.3.6.1.2.1.2.2.1.10" with targetIndex "3" requests
                    // "1.3.6.1.2.1.2.2.1.10.3"; a null index uses the key as a complete instance
                    // OID.
                    if (targetIndex != null)
                    {
                        StringBuilder sb = new StringBuilder(each_key);
                        sb.Append(".").Append(targetIndex);

                        requestOid = new Oid(sb.ToString());
                    }
                    else
                    {
                        requestOid = new Oid(each_key);
                    }

                    // The hash maps OID to variable name, and snmpVarList maps name to
                    // SnmpVariable. SortedList returns null for a missing name; the getName call
                    // then throws outside the try, so that failure is not wrapped.
                    String varName = (String)oidToKeyHash[each_key];

                    SnmpVariable snmpVar = (SnmpVariable)snmpVarList[varName];

                    name = snmpVar.getName();



                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("SNMPV3Client GET name:{0} OID:{1}", name, requestOid);
                    }

                    request.OIDs.Add((string)requestOid);

                    try
                    {

                        
                        SNMPResponse responseSyncGetNext = manager.Query(request);

                        Logger.DebugFormat("SNMPV3Client timestamp [{0}] error [{1}] errordescription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);



                        // Each binding in the response updates the same snmpVar, so if several
                        // came back the last one would remain.
                        foreach (COID each_oid in responseSyncGetNext.OIDs)
                        {




                            // Runs before the error-number check, so nosuch types surface as
                            // InvalidParameterException rather than as the library error.
                            oidValidator(each_oid);

                            if ((responseSyncGetNext.ErrorNumber) != 0)
                            {
                                Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.SNMPErrorStatus   [{0}] ", responseSyncGetNext.SNMPErrorStatus);
                                Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.SNMPErrorIndex    [{0}] ", responseSyncGetNext.SNMPErrorIndex);
                                Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber       [{0}] ", responseSyncGetNext.ErrorNumber);

                                if (responseSyncGetNext.ErrorNumber == 31033 && responseSyncGetNext.SNMPErrorStatus == 0 && responseSyncGetNext.SNMPErrorIndex == 0)
                                {
                                    Logger.InfoFormat("responseSyncGetNext.ErrorNumber =31033, Status and Index is zero ignoring the error");
                                }
                                else
                                {
                                    throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
                                }
                            }

                            value = each_oid.Value;
                            // The type name stored on the variable; GAUGE32, for example, is
                            // recorded as COUNTER32 by translateSNMPType.
                            String valueType = translateSNMPType(each_oid.ValueType);


                                // Any exception during the conversion is logged at Debug, and
                                // value is stored as far as it got.
                                try
                                {
                                    Logger.Debug("SNMPV3Client.get: checking for binary");
                                    //but if its binary we need to convert the binary info to a hex string

                                    
                                    if (each_oid.ValueType == SNMPValueType.OCTETSTRING)
                                    {
                                        // Only octet strings reach this check; a printable one
                                        // keeps the library text unchanged.
                                        if (isPrintableASCII(value) == false)
                                        {
                                            Logger.DebugFormat("NOV26 SNMPV3Client.get: string not printable: accessing hexData");
                                            // If HexValue is printable it is regrouped by
                                            // FormatHexString; otherwise its UTF-8 bytes are shown
                                            // as hex.
                                            value = each_oid.HexValue;

                                            if (isPrintableASCII(value) == false)
                                            {

                                                Logger.DebugFormat("NOV26 SNMPV3Client.get: hexData not printable - converted");

                                                Byte[] b = Encoding.UTF8.GetBytes(value);

                                                // BitConverter gives pairs like "C3-A9"; replacing
                                                // the hyphens yields space-separated uppercase hex
                                                // such as "C3 A9".
                                                value = BitConverter.ToString(b).Replace("-", " ");
                                            }
                                            else
                                            {
                                                // "001a2b" becomes "00 1A 2B".
                                                value = FormatHexString(value);
                                            }
                                        }

                                        Logger.DebugFormat("NOV26 SNMPV3Client.get: oid:[{0}] printableBinary[{1}]", requestOid, value);


                                    }

                                }
                                catch (Exception ex)
                                {

                                    Logger.DebugFormat("OCT2c SNMPV3Client.get: exception caught: {0}", ex.Message);

                                }

                            // For each returned binding, the type, the previous value and the
                            // current value are updated in this order.
                            snmpVar.setType(valueType);
                            snmpVar.updatePreviousValue();
                            snmpVar.setCurrentValue(value);

                            Logger.DebugFormat("each_oid.Value [{0}] each_oid.ValueType.ToString() [{1}] rvalV3 [{2}] each_oid.OID [{3}]", each_oid.Value, each_oid.ValueType.ToString(), value, each_oid.OID);

                        }

                    }
                    catch (GenericException oidNotFound)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("updateTargetIndex : NosuchName" + oidNotFound);
                        }
                        // GenericException from oidValidator becomes InvalidParameterException and
                        // ends the whole get, so the remaining OIDs are not queried.
                        throw new InvalidParameterException(CustomSnmpError.INVALID_PARAM + oidNotFound.Message);
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("Exception[{0}]", e);
                        }

                        // Other errors end the whole get as a plain Exception with the message
                        // prefixed.
                        throw new Exception("SNMP exception with Error: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Groups the input into space-separated pairs and uppercases it: "0a1b2c" becomes "0A 1B
        /// 2C". With an odd length the last character stands alone, so "abc" becomes "AB C".
        /// TrimEnd removes the space left after the final pair.
        /// </summary>
        private static string FormatHexString(String inString)
        {

            StringBuilder sb = new StringBuilder();
            for (int c = 0; c < inString.Length; c = c + 2)
            {

                sb.Append(inString[c]);
                if (c + 1 < inString.Length)
                {
                    sb.Append(inString[c + 1]);
                    sb.Append(' ');
                }
            }
            return sb.ToString().ToUpper().TrimEnd();
        }

        /// <summary>
        /// Returns true, which tells snmpGet to use the hex value, unless the text has exactly five
        /// colons or exactly five hyphens, as in "00:1A:2B:3C:4D:5E". A raw address without
        /// separators, or any other count, gives true.
        /// </summary>
        public bool checkMacFormatting(string oid)
        {
            bool result = false;
            int colonCount = 0;
            int hyphenCount = 0;

            Logger.InfoFormat("ifPhysAddress is found checking the current format before passign hex of value for [{0}]", oid);

            // Split yields one piece more than the number of separators: "a:b" splits into two
            // pieces, which means one colon.
            colonCount = oid.Split(':').Length - 1;
            Logger.InfoFormat("number of colon in this string is [{0}]", colonCount);

            hyphenCount = oid.Split('-').Length - 1;
            Logger.InfoFormat("number of hyphen in this string is [{0}]", hyphenCount);

            // Both counts have to differ from five to pass as hex; five of either separator counts
            // as an already formatted address.
            if (colonCount != 5 && hyphenCount != 5)
            {
                Logger.InfoFormat("ifPhysAddress seems to be not formatted correctly passing as HEX for [{0}]", oid);
                result = true;
            }

            return result;
        }


        /*need a snmpGet to encapsulate the snmpget functionality
         * no variables saved when we  call snmpGet - we are just interested in the return value
         * */
        public string snmpGet(string oidStr, bool bTreatAsNormalString)
        {
            // Sends a single GET for oidStr and returns the value text of the last returned
            // binding, or null when the response has none. For OIDs in the IF-MIB ifPhysAddress
            // column whose text is not colon- or hyphen-formatted, the hex value is returned
            // instead.
            using (ValteMex.Net.SNMP.SNMPManager manager = new SNMPManager())
            {
            String returnedVal = null;
            String trimmed = trimming(oidStr);
            Logger.DebugFormat("SnmpClient snmpGet   trimmed [{0}]", trimmed);
            SNMPRequest request = new SNMPRequest();
            fillAndCheckDefaultSNMPV3(request, ValteMex.Net.SNMP.SNMPQueryType.GET);
            request.OIDs.Add(trimmed);
            SNMPResponse responseSyncGetNext = manager.Query(request);
            Logger.InfoFormat("snmpGet SnmpClient returned timestamp [{0}] error [{1}] errordescription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);

            foreach (COID each_oid in responseSyncGetNext.OIDs)
            {
                Boolean doCheckMacFormatting = false;

                Logger.InfoFormat("OID [{0}] Value [{1}]  ValueType [{2}] oid.Value.ToString [{3}] ", each_oid.OID.ToString(), each_oid.Value, each_oid.ValueType, each_oid.Value.ToString());
                // Nosuch types throw GenericException straight to the caller; there is no catch
                // around this call.
                oidValidator(each_oid);

                try
                {
                    Logger.InfoFormat("OID [{0}]  ValueHex[{1}] ValueNumber[{2}] ", each_oid.OID.ToString(), each_oid.HexValue, each_oid.NumberValue);
                    // Compared against the OID text as returned, so a form with a leading dot
                    // would not match this prefix.
                    if (each_oid.OID.StartsWith("1.3.6.1.2.1.2.2.1.6"))
                    {
                        doCheckMacFormatting = checkMacFormatting(each_oid.Value.ToString());
                    }

                }
                catch (Exception ex)
                {
                    // Failures in the logging or the MAC check are only logged;
                    // doCheckMacFormatting then stays false, and the plain value is returned.
                    Logger.ErrorFormat("there was an exception trying to log or to parse OID exception is {0}", ex);
                }

                if (doCheckMacFormatting)
                {
                    // HexValue is returned as is, without FormatHexString grouping.
                    returnedVal = each_oid.HexValue;
                    Logger.InfoFormat("MAC passed as HexValue [{0}]", returnedVal);

                }
                else
                {
                    // The last binding in the response decides the returned value.
                    returnedVal = each_oid.Value.ToString();
                    Logger.InfoFormat("rval found is [{0}]", returnedVal);

                }

            }



            // Checked after the value has been captured; a library error is thrown directly here,
            // without rewrapping.
            if ((responseSyncGetNext.ErrorNumber) != 0)
            {
                Logger.InfoFormat("SNMPV3Client.snmpGet() responseSyncGetNext.SNMPErrorStatus   [{0}] ", responseSyncGetNext.SNMPErrorStatus);
                Logger.InfoFormat("SNMPV3Client.snmpGet() responseSyncGetNext.SNMPErrorIndex    [{0}] ", responseSyncGetNext.SNMPErrorIndex);
                Logger.InfoFormat("SNMPV3Client.snmpGet() responseSyncGetNext.ErrorNumber       [{0}] ", responseSyncGetNext.ErrorNumber);

                if (responseSyncGetNext.ErrorNumber == 31033 && responseSyncGetNext.SNMPErrorStatus == 0 && responseSyncGetNext.SNMPErrorIndex == 0)
                {
                    Logger.InfoFormat("responseSyncGetNext.ErrorNumber =31033, Status and Index is zero ignoring the error");
                }
                else
                {
                    throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
                }
            }
            // Null when the response carried no bindings.
            return returnedVal;
        }
        }

        /*to avoid a call to snmpget with the additional parameter of false just do snmpGet without the false parameter
         * */
        public string snmpGet(string oidStr)
        {
            return snmpGet(oidStr, false);
        }

        /// <summary>
        /// Reads sysUpTime.0 from the standard MIB-II system group and parses it as an unsigned
        /// integer. A null result raises GenericException with a localized message that includes
        /// targetUri.
        /// </summary>
        public uint getSystemUptime()
        {
            uint uptime = 0;
            string oidStr = "1.3.6.1.2.1.1.3.0";

            String v3returnedVal=snmpGet(oidStr);

            if (v3returnedVal != null)
            {
                // UInt32.Parse throws FormatException on non-numeric text and OverflowException
                // above 4294967295.
                uptime=UInt32.Parse(v3returnedVal);
            }
            else
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("Failed to retrieve system uptime for device: " + targetUri);
                }
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_019", 2) + ":" + targetUri);
            }

            return uptime;
        }

        /// <summary>
        /// Prepares a request from cfg: address, port, retries, timeout, version 3, security level,
        /// credentials, MaxReps 5 and the query type. The outer catch swallows every exception, so
        /// a failure part way leaves the request partly filled, possibly without its QueryType, and
        /// the caller still sends it.
        /// </summary>
        private void fillAndCheckDefaultSNMPV3(SNMPRequest request, SNMPQueryType sNMPQueryType)
        {
            try
            {

                //Build SNMP package
                request.IPAddress = cfg.TargetUri;
                request.Retries = cfg.SnmpV3Retry;
                // SnmpV3Timeout is taken as milliseconds, so 5000 becomes five seconds.
                request.Timeout = TimeSpan.FromMilliseconds(cfg.SnmpV3Timeout);
                // The version is fixed at 3 whatever the configuration holds.
                request.SNMPVersion = 3;
                request.TargetPort = cfg.SnmpV3Port;

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("cfg.SnmpV3UserName [{0}]", cfg.SnmpV3UserName);
                }

                //Build credentials
                if (!String.IsNullOrEmpty(cfg.SnmpV3UserName))
                {
                    // An empty user name or context leaves the request's default in place.
                    request.SessionHandle.Username = cfg.SnmpV3UserName;
                }

                if (!String.IsNullOrEmpty(cfg.SnmpContextName))
                {
                    request.SessionHandle.ContextName = cfg.SnmpContextName;
                }

                // The security level comes from the auth and encryption type strings alone; the
                // branches below fill only the fields that level uses.
                request.SessionHandle.SecurityFlag = authPrivToUse();


                if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.noAuthNoPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("noAuthNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    request.SessionHandle.AuthType = ValteMex.Net.SNMP.SNMPAuth.None;
                    request.SessionHandle.PrivacyType = ValteMex.Net.SNMP.SNMPPriv.None;
                }
                else if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.authNoPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("authNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    // checkAuthType returns None for names other than NONE, MD5 and SHA1, while
                    // the level has already been chosen by the literal "none" test.
                    request.SessionHandle.AuthType = checkAuthType(cfg.SnmpV3AuthTypeStr);
                    request.SessionHandle.AuthPassword = cfg.SnmpV3AuthPassword;
                    request.SessionHandle.PrivacyType = ValteMex.Net.SNMP.SNMPPriv.None;
                }
                else if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.authPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("authPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    request.SessionHandle.AuthType = checkAuthType(cfg.SnmpV3AuthTypeStr);
                    request.SessionHandle.AuthPassword = cfg.SnmpV3AuthPassword;
                    request.SessionHandle.PrivacyType = checkEncryptType(cfg.SnmpV3EncryptionTypeStr);
                    request.SessionHandle.PrivacyPassword = cfg.SnmpV3EncryptionPassword;
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        // Not reached with the three values authPrivToUse returns.
                        Logger.DebugFormat("Unknown SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Credentials     snmpV3UserName       [{0}] snmpContextName           [{1}]", request.SessionHandle.Username, request.SessionHandle.ContextName);
                    Logger.DebugFormat("                snmpV3AuthType       [{0}] ", request.SessionHandle.AuthType);
                    Logger.DebugFormat("                snmpV3EncryptionType [{0}] ", request.SessionHandle.PrivacyType);
                    Logger.DebugFormat("                snmpV3Port           [{0}] snmpV3Retry               [{1}] snmpV3Timeout[{2}]", request.TargetPort, request.Retries, request.Timeout);
                }

                try
                {
                    // Logs only the password lengths; a null password throws here, and the inner
                    // handler catches it, skipping the remaining length log.
                    if (request.SessionHandle.AuthPassword.Length > 0)
                    {
                        Logger.DebugFormat("                    A [{0}]", request.SessionHandle.AuthPassword.Length);
                    }
                    if (request.SessionHandle.EncryptionPassword.Length > 0)
                    {
                        Logger.DebugFormat("                    E [{0}]", request.SessionHandle.EncryptionPassword.Length);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Exception: fillAndCheckDefaultSNMPV3 [{0}]  ", e);
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Derived         SecurityFlag         [{0}] ", request.SessionHandle.SecurityFlag);
                }
                request.MaxReps = 5;
                request.QueryType = sNMPQueryType;

            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Exception fillAndCheckDefaultSNMPV3 [{0}] ", ex);
            }
        }

        /// <summary>
        /// The same request setup as fillAndCheckDefaultSNMPV3, used for the second and later
        /// GETNEXT steps of a walk. It adds a re-populating note and omits the credentials summary
        /// log. Any change to one filler has to be mirrored in the other, or later walk steps would
        /// differ from their first request.
        /// </summary>
        private void fillAndCheckDefaultSNMPV3LessVerbose(SNMPRequest request, SNMPQueryType sNMPQueryType)
        {
            try
            {

                //Build SNMP package
                request.IPAddress = cfg.TargetUri;
                request.Retries = cfg.SnmpV3Retry;
                request.Timeout = TimeSpan.FromMilliseconds(cfg.SnmpV3Timeout);
                request.SNMPVersion = 3;
                request.TargetPort = cfg.SnmpV3Port;

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(" Re-populating credential for the next GET-NEXT");
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("cfg.SnmpV3UserName [{0}]", cfg.SnmpV3UserName);
                }

                //Build credentials
                if (!String.IsNullOrEmpty(cfg.SnmpV3UserName))
                {
                    request.SessionHandle.Username = cfg.SnmpV3UserName;
                }

                if (!String.IsNullOrEmpty(cfg.SnmpContextName))
                {
                    request.SessionHandle.ContextName = cfg.SnmpContextName;
                }

                request.SessionHandle.SecurityFlag = authPrivToUse();


                if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.noAuthNoPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("noAuthNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    request.SessionHandle.AuthType = ValteMex.Net.SNMP.SNMPAuth.None;
                    request.SessionHandle.PrivacyType = ValteMex.Net.SNMP.SNMPPriv.None;
                }
                else if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.authNoPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("authNoPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    request.SessionHandle.AuthType = checkAuthType(cfg.SnmpV3AuthTypeStr);
                    request.SessionHandle.AuthPassword = cfg.SnmpV3AuthPassword;
                    request.SessionHandle.PrivacyType = ValteMex.Net.SNMP.SNMPPriv.None;
                }
                else if (request.SessionHandle.SecurityFlag.Equals(ValteMex.Net.SNMP.SNMPv3SecurityOption.authPriv))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("authPriv SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                    request.SessionHandle.AuthType = checkAuthType(cfg.SnmpV3AuthTypeStr);
                    request.SessionHandle.AuthPassword = cfg.SnmpV3AuthPassword;
                    request.SessionHandle.PrivacyType = checkEncryptType(cfg.SnmpV3EncryptionTypeStr);
                    request.SessionHandle.PrivacyPassword = cfg.SnmpV3EncryptionPassword;
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Unknown SecurityFlag [{0}] ", request.SessionHandle.SecurityFlag);
                    }
                }

                try
                {
                    if (request.SessionHandle.AuthPassword.Length > 0)
                    {
                        Logger.DebugFormat("                    A [{0}]", request.SessionHandle.AuthPassword.Length);
                    }
                    if (request.SessionHandle.EncryptionPassword.Length > 0)
                    {
                        Logger.DebugFormat("                    E [{0}]", request.SessionHandle.EncryptionPassword.Length);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Exception: fillAndCheckDefaultSNMPV3LessVerbose [{0}]  ", e);
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Derived         SecurityFlag         [{0}] ", request.SessionHandle.SecurityFlag);
                }
                request.MaxReps = 5;
                request.QueryType = sNMPQueryType;
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Exception fillAndCheckDefaultSNMPV3LessVerbose [{0}] ", ex);
            }
        }


        //++++++++++++++++++++++ V3 Support Functions ++++++++++++++++++++++++++++++++++

        public string trimming(string nextOID)
        {
            // Removes one leading dot only: ".1.3.6" becomes "1.3.6" and "..1" becomes ".1". Text
            // without a leading dot is returned as the same string, and a null argument throws.
            String trimmedNextOID = null;
            if (nextOID.StartsWith("."))
            {
                trimmedNextOID = nextOID.Substring(1);
            }
            else
            {
                return nextOID;
            }
            return trimmedNextOID;
        }

        /// <summary>this method will take a string eg "MD5" and set the V3 enumeration to the matching type
        /// </summary>
        /// <param name="authType"></param>
        /// <returns></returns>
        public ValteMex.Net.SNMP.SNMPAuth checkAuthType(string authType)
        {
            // Matches whole names, ignoring case: "md5" maps to MD5, but "SHA" or "SHA-256" fall
            // through to None, as does null.
            if (authType != null)
            {
                if (authType.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPAuth.None;
                if (authType.Equals("MD5", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPAuth.MD5;
                if (authType.Equals("SHA1", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPAuth.SHA1;
                return ValteMex.Net.SNMP.SNMPAuth.None;
            }
            return ValteMex.Net.SNMP.SNMPAuth.None;
        }

        /// <summary>
        /// Maps the configured privacy name, ignoring case. "DES" and "DES 56" both give DES. AES
        /// names need the space: "AES 128" gives AES128, while "AES128" gives None. Unknown and
        /// null names give None.
        /// </summary>
        public ValteMex.Net.SNMP.SNMPPriv checkEncryptType(string encryptType)
        {
            if (encryptType != null)
            {
                if (encryptType.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.None;
                if (encryptType.Equals("DES", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.DES;
                if (encryptType.Equals("DES 56", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.DES;
                if (encryptType.Equals("AES 128", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.AES128;
                if (encryptType.Equals("AES 192", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.AES192;
                if (encryptType.Equals("AES 256", StringComparison.OrdinalIgnoreCase))
                    return ValteMex.Net.SNMP.SNMPPriv.AES256;
                return ValteMex.Net.SNMP.SNMPPriv.None;
            }
            return ValteMex.Net.SNMP.SNMPPriv.None;

        }

        /// <summary>
        /// Chooses the SNMPv3 security level from cfg. An auth type of "none" gives noAuthNoPriv
        /// whatever the encryption; otherwise an encryption type of "none" gives authNoPriv;
        /// anything else gives authPriv. Both strings are lowercased first, so a null auth type, or
        /// a null encryption type when auth is not "none", throws; inside the fill methods that
        /// exception is swallowed.
        /// </summary>
        public ValteMex.Net.SNMP.SNMPv3SecurityOption authPrivToUse()
        {
            Logger.InfoFormat("SnmpV3AuthTypeStr [{0}] SnmpV3EncryptionTypeStr [{1}] ", cfg.SnmpV3AuthTypeStr, cfg.SnmpV3EncryptionTypeStr);
            ValteMex.Net.SNMP.SNMPv3SecurityOption v3OptionSelected = SNMPv3SecurityOption.authPriv;
            //3 options noAuthNoPriv, authNoPriv, authPriv
            if (cfg.SnmpV3AuthTypeStr.ToLower().Equals("none"))
            {
                v3OptionSelected = SNMPv3SecurityOption.noAuthNoPriv;
            }
            else if (cfg.SnmpV3EncryptionTypeStr.ToLower().Equals("none"))
            {
                v3OptionSelected = SNMPv3SecurityOption.authNoPriv;
            }
            else
            {
                v3OptionSelected = SNMPv3SecurityOption.authPriv;
            }
            return v3OptionSelected;
        }

        /// <summary>
        /// Returns the raw value text for octet strings and timeticks, throws for nosuch types, and
        /// returns null for every other type or a null value. Unlike oidValidator, it throws plain
        /// Exception rather than GenericException.
        /// </summary>
        public string convertValueToStringV3(COID each_oid, bool bTreatAsNormalString)
        {
            String rval = null;
            if (each_oid.Value != null)
            {
                switch (each_oid.ValueType)
                {
                    case SNMPValueType.OCTETSTRING:
                    case SNMPValueType.TIMETICKS:
                        rval = each_oid.Value;
                        break;

                    case SNMPValueType.NOSUCHOBJECT:
                        throw new Exception("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");

                    case SNMPValueType.NOSUCHVALUE:
                        throw new Exception("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");

                }
            }
            return rval;
        }



        /// <summary>
        /// Maps library value types to the type names stored on SnmpVariable. GAUGE32 shares
        /// COUNTER32's name; UINT32 becomes "UINT", INTEGER "INT" and OCTETSTRING "String".
        /// Undefined, nosuch and any unlisted type become the text "NULL", not a null reference.
        /// </summary>
        private string translateSNMPType(SNMPValueType v3type)
        {
            String type = null;
            switch (v3type)
            {
                case SNMPValueType.COUNTER32:
                case SNMPValueType.GAUGE32:
                    type = "COUNTER32";
                    break;

                case SNMPValueType.COUNTER64:
                    type = "COUNTER64";
                    break;

                case SNMPValueType.TIMETICKS:
                    type = "TIMETICKS";
                    break;

                case SNMPValueType.UINT32:
                    type = "UINT";
                    break;

                case SNMPValueType.INTEGER:
                    type = "INT";
                    break;

                case SNMPValueType.OCTETSTRING:
                    type = "String";
                    break;

                case SNMPValueType.UNDEFINED:
                case SNMPValueType.NOSUCHOBJECT:
                case SNMPValueType.NOSUCHVALUE:

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Error translating SNMP V3 type [{0}]. TranslatedType NULL ", v3type.ToString());
                    }
                    type = "NULL";
                    break;

                default:
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Error translating Unknown SNMP V3 type [{0}] ", v3type.ToString());
                    }
                    type = "NULL";
                    break;
            }

            return type;
        }

        /// <summary>
        /// Throws GenericException for NOSUCHOBJECT and NOSUCHVALUE value types and returns
        /// silently for all others. Callers depend on that exception type: it leads either to
        /// InvalidParameterException or, in updateTargetIndex, to a new search by value.
        /// </summary>
        public void oidValidator(COID oid)
        {
            switch (oid.ValueType)
            {
                case SNMPValueType.NOSUCHOBJECT:
                    throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");
                case SNMPValueType.NOSUCHVALUE:
                    throw new GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");

            }
        }



    }

}
