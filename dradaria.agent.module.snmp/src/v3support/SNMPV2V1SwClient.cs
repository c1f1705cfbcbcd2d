/*
 * Queries one device over SNMP version 1 or 2c through SNMPManager. The address, port, community,
 * retries, timeout and version all come from the V2V1 section of the configuration given to the
 * constructor. Every request is filled by fillAndCheckDefaultSNMPV2V1Sw, and each method that
 * sends queries opens its own SNMPManager in a using block. getIndex and lookupTargetValue walk a
 * table subtree with chained GET-NEXT requests, while snmpGet, updateTargetIndex and
 * GetVariableValues send single GETs. No-such-object and no-such-instance answers become
 * GenericException, which most callers rethrow as InvalidParameterException; updateTargetIndex
 * instead uses it to search for a new index by value.
 */
using System;
using System.Collections;
using ValteMex.Net.SNMP;

namespace dradaria.agent.module.snmp.v3support
{
	public class SNMPV2V1SwClient : ISnmpClient
	{
		private static dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(SnmpClientV3Support)));

		/// <summary>
		/// Supplies address, port, community, retries, timeout and version to every request built
		/// by fillAndCheckDefaultSNMPV2V1Sw; the constructor replaces this default instance with
		/// config.V2V1.
		/// </summary>
		SNMPV1V2Config cfg = new SNMPV1V2Config();

		private string snmpVersionNumber;

		/// <summary>
		/// Appears in the error message raised by getSystemUptime; request filling for version 1
		/// and 2c takes its address from cfg.TargetUri instead.
		/// </summary>
		private string targetUri
		{
			get;
			set;
		}
		/// <summary>
		/// Read only by fillAndCheckDefaultSNMPV3ForTesting; the version 1 and 2c requests take
		/// their query type from the argument passed to fillAndCheckDefaultSNMPV2V1Sw.
		/// </summary>
		public SNMPQueryType v3Type
		{
			get;
			set;
		}
		/// <summary>
		/// Keeps only the V2V1 section of the supplied configuration, so later changes to that
		/// section object are seen by every later request.
		/// </summary>
		public SNMPV2V1SwClient(SnmpConfigV3Support config)
		{
			cfg = config.V2V1;
		}

		public void getBulk(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
		{
		}


		/// <summary>
		/// Walks the subtree under oidString with GET-NEXT until a value, once trimmed, equals
		/// targetValue, and returns the index part of that OID. It returns null when the walk
		/// leaves the subtree or hits the iteration limit. Each step sends a fresh request seeded
		/// with the OID the device just returned.
		/// </summary>
		public string lookupTargetValue(string oidString, string targetValue)
		{

			using (SNMPManager snmpManager = new SNMPManager())
			{
				string sRet = null;
				Logger.InfoFormat("SnmpClient lookupTargetValue targetValue [{0}]", targetValue);

				SNMPRequest requestGetNext = new SNMPRequest();
				fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.GetNext);

				// Drops one leading dot so the prefix test below compares like with like; the
				// untrimmed oidString is still used later to cut out the index.
				string trimmedrootOid = trimming(oidString);
				requestGetNext.OIDs.Add(trimmedrootOid);
				string nextOID = null;
				string trimmedNextOID = null;
				string returnedVal = null;
				int i = 0;
				for (;; )
				{
					try
					{
						SNMPResponse responseSyncGetNext = snmpManager.Query(requestGetNext);
						Logger.InfoFormat("lookupTargetValue SnmpClient returned timestamp [{0}] error [{1}] errordiscription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);

						// Only the last OID in the response is used, because each GET-NEXT here
						// carries a single OID.
						nextOID = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID;
						trimmedNextOID = trimming(nextOID); /* this is used for compare and recurstion */
						Logger.InfoFormat("nextOID [{0}]  trimmedNextOID [{1}] trimmedrootOid[{2}] ", nextOID, trimmedNextOID, trimmedrootOid);
						returnedVal = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].Value;

						// Checks the value text for the no-such markers; the GenericException
						// thrown here is turned into InvalidParameterException by the first catch
						// below.
						switch (returnedVal)
						{
							case "OID_TYPE_NOSUCHOBJECT":
								throw new dradaria.agent.framework.exception.GenericException("SNMPV3 Exception OID_TYPE_NOSUCHOBJECT.");

							case "OID_TYPE_NOSUCHINSTANCE":
								throw new dradaria.agent.framework.exception.GenericException("SNMPV3 Exception OID_TYPE_NOSUCHINSTANCE.");
						}

						// Tested after the no-such markers, so a no-such answer with an error
						// number reports as an invalid parameter rather than a plain SNMP error.
						if (responseSyncGetNext.ErrorNumber != 0)
						{
							Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber [{0}] ", responseSyncGetNext.ErrorNumber);
							throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
						}

						// A returned OID outside the root prefix means the table is exhausted, so
						// the loop ends with sRet still null.
						if (!trimmedNextOID.StartsWith(trimmedrootOid))
						{
							if (Logger.IsDebugEnabled) Logger.DebugFormat("LookupTargetValue : Could not find a target index for target value: {0}", targetValue);
							break;
						}

						if (string.IsNullOrEmpty(returnedVal))
						{
							returnedVal = "";
						}
						// Only the device value is trimmed, so a targetValue with its own leading
						// or trailing spaces never matches.
						if (targetValue.Equals(returnedVal.Trim()))
						{
							string rootOIDIndex = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID.ToString();
							// Works when the returned OID has no leading dot. For example, the
							// root "1.3.6.1.2.1.2.2.1.2" has length 19, so Substring(20) of
							// "1.3.6.1.2.1.2.2.1.2.5" skips the separating dot and gives "5". With
							// a leading dot, the root has length 20, and the dot stands in for
							// that separator.
							if (oidString.StartsWith("."))
							{
								if (Logger.IsDebugEnabled) Logger.DebugFormat("LookupTargetValue : dot detected: {0}", oidString);
								sRet = rootOIDIndex.Substring(oidString.Length);
								if (Logger.IsDebugEnabled) Logger.DebugFormat("LookupTargetValue : discoveredIdx: {0}", sRet);
							}
							else
							{
								sRet = rootOIDIndex.Substring(oidString.Length + 1);
								if (Logger.IsDebugEnabled) Logger.DebugFormat("LookupTargetValue : discoveredIdx: {0}", sRet);
							}
							break;
						}

						// A new request is built for each step, seeded with the OID just returned,
						// so the next GET-NEXT moves one row further.
						requestGetNext = new SNMPRequest();
						// try to repopulate
						if (Logger.IsDebugEnabled) Logger.DebugFormat(" Re-populating credential for the next GET-NEXT");
						fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.GetNext);
						requestGetNext.OIDs.Add(trimmedNextOID);
						Logger.InfoFormat("lookupTargetValue nextOID [{0}]", trimmedNextOID);


					}
					catch (dradaria.agent.framework.exception.GenericException ex)
					{
						// Only GenericException, raised by the no-such checks, becomes
						// InvalidParameterException; any other failure, including the error-number
						// exception above, is rethrown with an "SNMP exception with Error:"
						// prefix.
						if (Logger.IsDebugEnabled) Logger.Debug("updateTargetIndex : NosuchName" + ex);
						throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM +
							 ex.Message);
					}
					catch (Exception ex)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("Exception[{0}]", ex);
						throw new Exception("SNMP exception with Error: "
							 + ex.Message);
					}

					// Caps the walk: i is tested before it is incremented, so the loop stops after
					// 5001 queries, and sRet is returned as null.
					if (i++ >= 5000)
					{
						if (Logger.IsWarnEnabled)
						{
							Logger.Warn("lookupTargetValue: Look up routine has looped 5000 times, failed to find idx for value: " + targetValue);
						}
						break;
					}


				} //for

				return sRet;
			}//using
		}

		public bool checkMacFormatting(string oid)
		{
			return true;
		}

		/// <summary>
		/// Returns the index to use for rootOid. If targetValue is null, targetIdx is returned
		/// untouched with no query. If targetIdx is empty, the index is looked up by value.
		/// Otherwise rootOid.targetIdx is probed with a GET, and a no-such answer triggers a search
		/// by value.
		/// </summary>
		public string updateTargetIndex(string rootOid, string targetIdx, string targetValue)
		{
			using (ValteMex.Net.SNMP.SNMPManager snmpManager = new ValteMex.Net.SNMP.SNMPManager())
			{
				Logger.InfoFormat("SnmpClient updateTargetIndex  rootOid [{0}] targetIdx [{1}] targetValue [{2}] ", rootOid, targetIdx, targetValue);
				if (targetValue != null)
				{
					System.Text.StringBuilder buildTarget = new System.Text.StringBuilder(rootOid);
					buildTarget.Append(".").Append(targetIdx);
					Logger.InfoFormat("TargetIndex is [{0}] ", targetIdx);
					try
					{
						// The two checks are equivalent, since string.IsNullOrEmpty also covers
						// null.
						if (targetIdx == null || string.IsNullOrEmpty(targetIdx))
						{
							targetIdx = lookupTargetValue(rootOid, targetValue);
						}
						else
						{
							// A null targetIdx appends nothing, which leaves rootOid plus a
							// trailing dot, but that case is taken by the branch above before this
							// string is used.
							string trimmed = trimming(buildTarget.ToString());
							Logger.InfoFormat("SnmpClient snmpGet   trimmed [{0}]", trimmed);
							SNMPRequest requestGetNext = new SNMPRequest();

							fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.Get);
							requestGetNext.OIDs.Add(trimmed);

							SNMPResponse responseSync = snmpManager.Query(requestGetNext);
							Logger.InfoFormat("SnmpClient returned timestamp [{0}] errornumber [{1}] count [{2}]", responseSync.TimeStamp, responseSync.ErrorNumber, responseSync.OIDs.Count);
							// The probe reads no value; oidValidator is what matters, since its
							// GenericException sends control to the fallback search in the catch
							// below.
							foreach (COID each_oid in responseSync.OIDs)
							{ // there is only one entry
								Logger.InfoFormat("OID [{0}] Value [{1}] ValueType [{2}] oid.Value.ToString [{3}]", each_oid.OID.ToString(), each_oid.Value, each_oid.ValueType, each_oid.Value.ToString());
								oidValidator(each_oid);
								string value = each_oid.Value.ToString();
							}


							if (responseSync.ErrorNumber != 0)
							{
								Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber [{0}] ", responseSync.ErrorNumber);
								throw new Exception("SNMP exception with Error: " + responseSync.ErrorNumber + " " + responseSync.ErrorDescription);
							}
						}

					}


					catch (dradaria.agent.framework.exception.GenericException ex)
					{
						// Reached when the stored index returns no-such-object or
						// no-such-instance. The index is then searched by value, and any exception
						// from that search propagates unwrapped.
						if (Logger.IsErrorEnabled) Logger.Error("Generic is thrown from oid validator lookuptagret index is required:" + ex);

						if (!string.IsNullOrEmpty(targetValue))
						{
							if (Logger.IsDebugEnabled) Logger.Debug("updateTargetIndex : Target Index is not Invalid - search Index");
							targetIdx = lookupTargetValue(rootOid, targetValue);
							if (Logger.IsDebugEnabled) Logger.DebugFormat("updateTargetIndex : New Target Index is : {0}", targetIdx);
						}
						else
						{
							if (Logger.IsDebugEnabled) Logger.Debug("updateTargetIndex : NosuchName" + ex);
							throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM + ex.Message);
						}
					}
					catch (Exception e)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("Exception[{0}]", e);
						throw new Exception("SNMP exception with Error: " + e.Message);
					}
				}

				// Either the caller's index, confirmed by the probe, or the result of a value
				// search, which may be null if nothing matched.
				return targetIdx;
			}//using
		}

		/// <summary>
		/// Thin entry point that refreshes every variable in oidToKeyHash for the given row index.
		/// </summary>
		public void updateVariables(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
		{
			Logger.InfoFormat("SnmpClient updateVariables targetIndex [{0}] ", targetIndex);
			GetVariableValues(snmpVarList, oidToKeyHash, targetIndex);
		}

		/// <summary>
		/// Collects, in walk order, the index suffix of every OID under rootOid into strALIndex. A
		/// list is assigned first, so a walk that finds nothing still returns an empty list.
		/// </summary>
		public void getIndex(string rootOid, out ArrayList strALIndex)
		{
			using (ValteMex.Net.SNMP.SNMPManager snmpManager = new ValteMex.Net.SNMP.SNMPManager())
			{
				strALIndex = new ArrayList();
				Logger.InfoFormat("SnmpClient getIndex rootOid [{0}]", rootOid);
				SNMPRequest requestGetNext = new SNMPRequest();
				fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.GetNext);
				string trimmedRootOid = trimming(rootOid);
				requestGetNext.OIDs.Add(trimmedRootOid);
				string nextOID = null;
				string trimmedNextOID = null;
				int i = 0;
				for (;

				;)
				{
					try
					{
						SNMPResponse responseSyncGetNext = snmpManager.Query(requestGetNext);
						Logger.InfoFormat("getIndex SnmpClient returned timestamp [{0}] error [{1}] errordiscription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);


						nextOID = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].OID;
						trimmedNextOID = trimming(nextOID);
						Logger.InfoFormat("nextOID [{0}]  trimmedNextOID [{1}] trimmedrootOid[{2}] ", nextOID, trimmedNextOID, trimmedRootOid);
						string returnedVal = responseSyncGetNext.OIDs[responseSyncGetNext.OIDs.Count - 1].Value;
						Logger.InfoFormat("v3returnedVal is [{0}] ", returnedVal);
						// go on to next oid
						Logger.InfoFormat("about to clear [{0}] rootOid [{1}]", requestGetNext.OIDs.Count, rootOid);
						// Clears the old request before the checks below, since a new request is
						// built for the next step anyway.
						requestGetNext.OIDs.Clear();
						Logger.InfoFormat("nextOID [{0}] ", nextOID);
						switch (returnedVal)
						{
							case "OID_TYPE_NOSUCHOBJECT":
								throw new dradaria.agent.framework.exception.GenericException("SNMPV3 Exception OID_TYPE_NOSUCHOBJECT.");

							case "OID_TYPE_NOSUCHINSTANCE":
								throw new dradaria.agent.framework.exception.GenericException("SNMPV3 Exception OID_TYPE_NOSUCHINSTANCE.");
						}

						if (responseSyncGetNext.ErrorNumber != 0)
						{
							Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber [{0}] ", responseSyncGetNext.ErrorNumber);
							throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
						}

						// Strips the root and its separating dot. For example, root
						// "1.3.6.1.2.1.2.2.1.1" and returned "1.3.6.1.2.1.2.2.1.1.3" add "3", and
						// multi-part indexes keep all their parts, such as "2.3".
						if (trimmedNextOID.StartsWith(trimmedRootOid))
						{
							Logger.InfoFormat("adding index [{0}]", trimmedNextOID.Substring(trimmedRootOid.Length + 1));
							strALIndex.Add(trimmedNextOID.Substring(trimmedRootOid.Length + 1));
							Logger.InfoFormat("strALIndex.count [{0}]", strALIndex.Count);
						}
						else
						{
							Logger.InfoFormat("no index to add");
							break;
						}
						// Fresh request seeded with the OID just returned, so each GET-NEXT
						// advances one row.
						requestGetNext = new SNMPRequest();
						// try to repopulate
						if (Logger.IsDebugEnabled) Logger.DebugFormat("Re-populating credential for the next GET-NEXT");
						fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.GetNext);
						requestGetNext.OIDs.Add(trimmedNextOID);
						Logger.InfoFormat("getIndex nextOID [{0}]", trimmedNextOID);

					}
					catch (dradaria.agent.framework.exception.GenericException ex)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("updateTargetIndex : NosuchName" + ex);
						throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM +
							 ex.Message);
					}
					catch (Exception ex)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("Exception[{0}]", ex);
						throw new Exception("SNMP exception with Error: "
							 + ex.Message);
					}

					// Same cap as in lookupTargetValue: at most 5001 queries, after which the
					// indexes gathered so far are kept.
					if (i++ >= 5000)
					{
						if (Logger.IsWarnEnabled)
						{
							Logger.Warn("getIndex: Look up routine has looped 5000 times, failed to find idx for OID: " + trimmedRootOid);
						}
						break;
					}
				} //for
			}//using
		}

		/// <summary>
		/// Sends one GET per OID key in oidToKeyHash, in hashtable order, at that OID plus "." plus
		/// targetIndex. It writes the type and value of each answer into the SnmpVariable named by
		/// the hash value. The first failure stops the loop, leaving earlier variables already
		/// updated.
		/// </summary>
		public void GetVariableValues(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
		{
			using (ValteMex.Net.SNMP.SNMPManager snmpManager = new ValteMex.Net.SNMP.SNMPManager())
			{
				if (Logger.IsDebugEnabled) Logger.DebugFormat("SNMPV3Client.get Starting Get operation for all oidToKeyHash.count  [{0}]", oidToKeyHash.Count);
				Logger.DebugFormat("SnmpClient targetIndex [{0}]", targetIndex);

				string varName = "";
				string rVal = ""; // value from device

				foreach (DictionaryEntry key in oidToKeyHash)
				{
					if (Logger.IsDebugEnabled) Logger.DebugFormat("SNMPV3Client.get oidToKeyHash.key [{0}]", key.Key);
					if (Logger.IsDebugEnabled) Logger.DebugFormat("SNMPV3Client.get oidToKeyHash.key [{0}]", key.Value);
				}

				foreach (String oidStr in oidToKeyHash.Keys)
				{
					SNMPRequest requestGetNext = new SNMPRequest();
					fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.Get);
					// default to snmp_get
					System.Text.StringBuilder buildTarget = new System.Text.StringBuilder(oidStr);
					// A null targetIndex queries the base OID itself, which suits scalar objects.
					if (targetIndex != null)
					{
						buildTarget.Append(".").Append(targetIndex);
					}
					// Hash values are keys into snmpVarList, linking each OID to its variable
					// object.
					String key = (String)oidToKeyHash[oidStr];
					SnmpVariable varObj = (SnmpVariable)snmpVarList[key];
					varName = varObj.getName();

					if (Logger.IsDebugEnabled) Logger.Debug("SNMP GET " + varName + ", OID: " + buildTarget);
					if (Logger.IsDebugEnabled) Logger.DebugFormat("SNMPV3Client.get() oid [{0}]", buildTarget);

					requestGetNext.OIDs.Add(buildTarget.ToString());

					try
					{
						SNMPResponse responseSyncGetNext = snmpManager.Query(requestGetNext);

						Logger.DebugFormat("SNMPV3Client.get() SnmpClient returned timestamp [{0}] error [{1}] errordiscription[{2}] count [{3}]", responseSyncGetNext.TimeStamp, responseSyncGetNext.ErrorNumber, responseSyncGetNext.ErrorDescription, responseSyncGetNext.OIDs.Count);
						foreach (COID each_oid in responseSyncGetNext.OIDs)
						{
							oidValidator(each_oid);

							// Checked inside the loop, after oidValidator, so a no-such answer
							// takes precedence over the error number.
							if (responseSyncGetNext.ErrorNumber != 0)
							{
								Logger.InfoFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber [{0}] ", responseSyncGetNext.ErrorNumber);
								throw new Exception("SNMP exception with Error: " + responseSyncGetNext.ErrorNumber + " " + responseSyncGetNext.ErrorDescription);
							}

							rVal = each_oid.Value;
							string varType = translateSNMPType(each_oid.ValueType);
							// updatePreviousValue must run before setCurrentValue so that the
							// previous slot holds the value from the last poll.
							varObj.setType(varType);
							varObj.updatePreviousValue();
							varObj.setCurrentValue(rVal);
							Logger.InfoFormat("each_oid.Value [{0}] each_oid.ValueType.ToString() [{1}] rvalV3 [{2}] each_oid.OID [{3}]", each_oid.Value, each_oid.ValueType.ToString(), rVal, each_oid.OID);
						}
					}
					catch (dradaria.agent.framework.exception.GenericException ex)
					{
						// No-such answers become InvalidParameterException; other failures are
						// rewrapped with an "SNMP exception with Error:" prefix.
						if (Logger.IsDebugEnabled) Logger.Debug("updateTargetIndex : NosuchName" + ex);
						throw new dradaria.agent.framework.exception.InvalidParameterException(CustomSnmpError.INVALID_PARAM + ex.Message);
					}
					catch (Exception ex)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("Exception[{0}]", ex);
						throw new Exception("SNMP exception with Error: " + ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Sends a single GET and returns the value of the last OID in the response. For
		/// ifPhysAddress OIDs, it returns the hex form unless the text already looks like a
		/// six-octet MAC. A no-such answer throws GenericException straight to the caller.
		/// </summary>
		public string snmpGet(string oidStr, bool bTreatAsNormalString)
		{
			using (ValteMex.Net.SNMP.SNMPManager snmpManager = new ValteMex.Net.SNMP.SNMPManager())
			{
				string rVal = null;
				string trimmedOidStr = trimming(oidStr);
				Logger.DebugFormat("SnmpClient snmpGet   trimmed [{0}]", trimmedOidStr);

				SNMPRequest requestGetNext = new SNMPRequest();

				fillAndCheckDefaultSNMPV2V1Sw(requestGetNext, SNMPQueryType.Get);
				requestGetNext.OIDs.Add(trimmedOidStr);

				SNMPResponse responseSync = snmpManager.Query(requestGetNext);
				Logger.InfoFormat("snmpGet SnmpClient returned timestamp [{0}] error [{1}] errordiscription[{2}] count [{3}]", responseSync.TimeStamp, responseSync.ErrorNumber, responseSync.ErrorDescription, responseSync.OIDs.Count);
				foreach (COID each_oid in responseSync.OIDs)
				{ // there is only one entry
					bool ifPhysAddressIsProcessed = false;
					int colonCount = 0;
					int hyphonCount = 0;
					Logger.InfoFormat("OID [{0}] Value [{1}]  ValueType [{2}] oid.Value.ToString [{3}] ", each_oid.OID.ToString(), each_oid.Value, each_oid.ValueType, each_oid.Value.ToString());
					oidValidator(each_oid);
					try
					{
						Logger.InfoFormat("OID [{0}]  ValueHex[{1}] ValueNumber[{2}] ", each_oid.OID.ToString(), each_oid.HexValue, each_oid.NumberValue);
						// Prefix of ifPhysAddress in the standard IF-MIB interfaces table.
						if (each_oid.OID.StartsWith("1.3.6.1.2.1.2.2.1.6"))
						{
							Logger.InfoFormat("ifPhysAddress is found checking the current format before passign hex of value for [{0}]", each_oid.OID);
							// Splitting counts separators: "00:1A:2B:3C:4D:5E" gives six parts, so
							// colonCount is 5 and the text value is kept; raw bytes with neither
							// separator give 0 and 0, so HexValue is returned.
							colonCount = (each_oid.Value).Split(new Char[] { ':' }).Length - 1;
							Logger.InfoFormat("number of colon in this string is [{0}]", colonCount);
							hyphonCount = (each_oid.Value).Split(new Char[] { '-' }).Length - 1;
							Logger.InfoFormat("number of hyphon in this string is [{0}]", hyphonCount);
							if (colonCount != 5 && hyphonCount != 5)
							{
								Logger.InfoFormat("ifPhysAddress seems to be not formatted correctly passing as HEX for [{0}]", each_oid.OID);
								ifPhysAddressIsProcessed = true;
							}
						}

					}
					catch (Exception ex)
					{
						// A failure while logging or counting is only logged, and
						// ifPhysAddressIsProcessed keeps whatever it held, so the text value is
						// returned unless the flag was already set.
						Logger.ErrorFormat("there was an exception trying to log or to parse OID exception is {0}", ex);
					}
					if (ifPhysAddressIsProcessed)
					{
						rVal = each_oid.HexValue;
						Logger.InfoFormat("MAC passed as HexValue [{0}]", rVal);
					}
					else
					{
						rVal = each_oid.Value.ToString();
						Logger.InfoFormat("rval found is [{0}]", rVal);
					}
				}


				// Checked after the loop, so an error response throws even when a value was read.
				if (responseSync.ErrorNumber != 0)
				{
					Logger.DebugFormat("SNMPV3Client.get() responseSyncGetNext.ErrorNumber [{0}] ", responseSync.ErrorNumber);
					throw new Exception("SNMP exception with Error: " + responseSync.ErrorNumber + " " + responseSync.ErrorDescription);
				}
				return rVal;
			}

		}

		public string snmpGet(string oidStr)
		{
			return snmpGet(oidStr, false);
		}

		/// <summary>
		/// Reads sysUpTime.0 and parses it as an unsigned integer, so a non-numeric value makes
		/// UInt32.Parse throw. A null result raises GenericException carrying the localized message
		/// and targetUri.
		/// </summary>
		public uint getSystemUptime()
		{
			UInt32 uptime = 0;
			String oid = "1.3.6.1.2.1.1.3.0";
			String v1Snmp_uptime = snmpGet(oid);
			if (v1Snmp_uptime != null)
			{
				uptime = UInt32.Parse(v1Snmp_uptime);
			}
			else
			{
				if (Logger.IsErrorEnabled) Logger.Error("Failed to retrieve system uptime for device: " + targetUri);
				throw new dradaria.agent.framework.exception.GenericException(dradaria.agent.framework.util.NLocalMsg.Get_Exception_String("AG_ERR_SNMP_019", 2) + ":"
					 + targetUri);
			}
			return uptime;
		}

		private void fillAndCheckDefaultSNMPV3ForTesting(ValteMex.Net.SNMP.SNMPRequest requestGetNext, ValteMex.Net.SNMP.SNMPQueryType sNMPQueryType)
		{
			requestGetNext.IPAddress = targetUri;
			requestGetNext.Timeout = TimeSpan.FromSeconds(5);
			requestGetNext.SNMPVersion = 3;
			requestGetNext.SessionHandle.Username = "user2";
			requestGetNext.SessionHandle.AuthPassword = "<auth-password>";
			requestGetNext.SessionHandle.AuthKey = "";
			requestGetNext.SessionHandle.AuthType = SNMPAuth.MD5;
			requestGetNext.SessionHandle.PrivacyType = SNMPPriv.AES128;
			requestGetNext.SessionHandle.PrivacyPassword = "<privacy-password>";
			requestGetNext.QueryType = v3Type;
			requestGetNext.MaxReps = 100;

		}

		/// <summary>
		/// Copies address, retries, timeout, version, port and community from cfg into the request,
		/// then sets MaxReps to 100 and the given query type.
		/// </summary>
		private void fillAndCheckDefaultSNMPV2V1Sw(ValteMex.Net.SNMP.SNMPRequest requestGetNext, ValteMex.Net.SNMP.SNMPQueryType sNMPQueryType)
		{
			try
			{
				if (Logger.IsDebugEnabled) Logger.DebugFormat("SW SNMP enable for SNMP version [{0}]", cfg.SnmpVersion);

				requestGetNext.IPAddress = cfg.TargetUri;
				requestGetNext.Retries = cfg.DefaultTries;
				requestGetNext.Timeout = TimeSpan.FromMilliseconds(cfg.DefaultTimeout);
				// A non-numeric version makes int.Parse throw. The catch below only logs it, so
				// the port, community, MaxReps and query type are then left unset on the request.
				requestGetNext.SNMPVersion = int.Parse(cfg.SnmpVersion);
				requestGetNext.TargetPort = cfg.Port;
				requestGetNext.Community = cfg.ReadCommunityString;

				if (Logger.IsDebugEnabled)
				{
					Logger.DebugFormat("Configuration   DefaultTries        [{0}] DefaultTimeout           [{1}]", requestGetNext.Retries, requestGetNext.Timeout);
					Logger.DebugFormat("                SNMPVersion         [{0}] ", requestGetNext.SNMPVersion);
					Logger.DebugFormat("                TargetPort          [{0}] ", requestGetNext.TargetPort);
					// The community is masked in the log, and only its presence is shown.
					Logger.DebugFormat("                Community           [{0}]", string.IsNullOrEmpty(requestGetNext.Community) ? "" : "****");
				}
				requestGetNext.MaxReps = 100;
				requestGetNext.QueryType = sNMPQueryType;
			}
			catch (Exception e)
			{
				Logger.DebugFormat("Exception fillAndCheckDefaultSNMPV3 [{0}] ", e);
			}
		}

		/// <summary>
		/// Removes exactly one leading dot, so ".1.3" becomes "1.3" and "..1" becomes ".1". A null
		/// input throws when StartsWith is called on it.
		/// </summary>
		public string trimming(string nextOID)
		{
			string trimmedOID = null;
			if (nextOID.StartsWith("."))
			{
				trimmedOID = nextOID.Substring(1);
			}
			else
			{
				return nextOID;
			}
			return trimmedOID;

		}

		/// <summary>
		/// Case-insensitive mapping: "md5" gives MD5 and "sha1" gives SHA, while null, "NONE" and
		/// any other text give None.
		/// </summary>
		public SNMPAuth checkAuthType(string authType)
		{
			if (authType != null)
			{
				if (authType.Equals("NONE", StringComparison.OrdinalIgnoreCase))
				{
					return SNMPAuth.None;
				}
				else if (authType.Equals("MD5", StringComparison.OrdinalIgnoreCase))
				{
					return SNMPAuth.MD5;
				}
				else if (authType.Equals("SHA1", StringComparison.OrdinalIgnoreCase))
				{
					return SNMPAuth.SHA;
				}
				else
				{
					return SNMPAuth.None;
				}
			}
			else
			{
				return SNMPAuth.None;
			}

		}


		/// <summary>
		/// Returns the raw value only for TimeTicks and String types and throws on no-such types.
		/// Every other type, or a null value, gives null.
		/// </summary>
		public String convertValueToStringV3(COID each_oid, bool bTreatAsNormalString)
		{
			String rValue = null;
			if (each_oid.Value != null)
			{
				switch (each_oid.ValueType)
				{
					case SNMPValueType.TimeTicks:
					case SNMPValueType.String:
						rValue = each_oid.Value;
						break;
					case SNMPValueType.OID_TYPE_NOSUCHOBJECT:
						throw new Exception("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");
					case SNMPValueType.OID_TYPE_NOSUCHINSTANCE:
						throw new Exception("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");
				}
			}

			return rValue;
		}


		/// <summary>
		/// Maps library value types to the type names stored on SnmpVariable. Gauge32 becomes
		/// "UINT", and null, no-such and unlisted types all become the text "NULL".
		/// </summary>
		private string translateSNMPType(ValteMex.Net.SNMP.SNMPValueType v3type)
		{
			string rTranslate = null;

			switch (v3type)
			{
				case SNMPValueType.Counter32:
				case SNMPValueType.Counter32_TypeCast:
					rTranslate = "COUNTER32";
					break;
				case SNMPValueType.Counter64:
					rTranslate = "COUNTER64";
					break;
				case SNMPValueType.TimeTicks:
					rTranslate = "TIMETICKS";
					break;
				case SNMPValueType.Gauge32:
					rTranslate = "UINT";
					break;
				case SNMPValueType.Integer32:
					rTranslate = "INT";
					break;
				case SNMPValueType.String:
					rTranslate = "String";
					break;
				case SNMPValueType.Null:
				case SNMPValueType.OID_TYPE_NOSUCHOBJECT:
				case SNMPValueType.OID_TYPE_NOSUCHINSTANCE:
					Logger.DebugFormat("Error translating SNMP V3 type [{0}]. TranslatedType NULL ", v3type.ToString());
					rTranslate = "NULL";
					break;
				default:
					Logger.DebugFormat("Error translating Unknown SNMP V3 type [{0}] ", v3type.ToString());
					rTranslate = "NULL";
					break;
			}
			return rTranslate;
		}

		/// <summary>
		/// Throws GenericException for no-such-object and no-such-instance and lets every other
		/// type pass. Callers rely on that exception type to pick their fallback or rewrap path.
		/// </summary>
		public void oidValidator(COID oid)
		{
			switch (oid.ValueType)
			{
				case SNMPValueType.OID_TYPE_NOSUCHOBJECT:
					throw new dradaria.agent.framework.exception.GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHOBJECT.");
				case SNMPValueType.OID_TYPE_NOSUCHINSTANCE:
					throw new dradaria.agent.framework.exception.GenericException("SNMPV3Client Exception OID_TYPE_NOSUCHINSTANCE.");
				default:
					break;
			}
		}



	}



}
