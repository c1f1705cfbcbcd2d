// Stand-in for the maker's ValteMex.Net.SNMP library (not to be had): the request, response and
// value types that the snmp module uses, with the members it calls. SNMPManager does the work.
using System;
using System.Collections.Generic;

namespace ValteMex.Net.SNMP
{
	/// <summary>Kind of PDU sent; both spellings are used by the callers.</summary>
	public enum SNMPQueryType { Get, GetNext, GET = Get, GETNEXT = GetNext }

	/// <summary>
	/// Type of a returned value. The upper-case names are the second spelling of the same types;
	/// UINT32 is never produced (Unsigned32 shares the Gauge32 tag on the wire).
	/// </summary>
	public enum SNMPValueType
	{
		Null, Integer32, String, Counter32, Counter32_TypeCast, Gauge32, TimeTicks, Counter64,
		OID_TYPE_NOSUCHOBJECT, OID_TYPE_NOSUCHINSTANCE, ObjectIdentifier, IpAddress, Opaque, EndOfMibView, UINT32,
		UNDEFINED = Null, INTEGER = Integer32, OCTETSTRING = String, COUNTER32 = Counter32, GAUGE32 = Gauge32,
		TIMETICKS = TimeTicks, COUNTER64 = Counter64, NOSUCHOBJECT = OID_TYPE_NOSUCHOBJECT, NOSUCHVALUE = OID_TYPE_NOSUCHINSTANCE
	}

	public enum SNMPAuth { None, MD5, SHA, SHA1 = SHA }

	public enum SNMPPriv { None, DES, AES128, AES192, AES256 }

	public enum SNMPv3SecurityOption { noAuthNoPriv, authNoPriv, authPriv }

	/// <summary>SNMPv3 user credentials of one request.</summary>
	public class SNMPv3Session
	{
		public string Username = "";
		public string ContextName = "";
		public string AuthPassword = "";
		/// <summary>Not used: keys are always localised from the passwords.</summary>
		public string AuthKey = "";
		public string PrivacyPassword = "";
		public SNMPAuth AuthType = SNMPAuth.None;
		public SNMPPriv PrivacyType = SNMPPriv.None;
		public SNMPv3SecurityOption SecurityFlag = SNMPv3SecurityOption.noAuthNoPriv;

		public string EncryptionPassword { get { return PrivacyPassword; } set { PrivacyPassword = value; } }
	}

	public class SNMPRequest
	{
		public string IPAddress;
		public int TargetPort = 161;
		/// <summary>1, 2 (v2c) or 3.</summary>
		public int SNMPVersion = 2;
		public string Community = "";
		/// <summary>Tries after the first one.</summary>
		public int Retries = 1;
		public TimeSpan Timeout = TimeSpan.FromSeconds(5);
		public int MaxReps = 10;
		public SNMPQueryType QueryType = SNMPQueryType.Get;
		public List<string> OIDs = new List<string>();
		public SNMPv3Session SessionHandle = new SNMPv3Session();
	}

	/// <summary>One returned variable. OIDs have no leading dot; Value is never null.</summary>
	public class COID
	{
		public string OID = "";
		public string Value = "";
		public SNMPValueType ValueType = SNMPValueType.Null;
		/// <summary>Octet strings as upper-case hex pairs separated by spaces.</summary>
		public string HexValue = "";
		public decimal NumberValue;
	}

	/// <summary>
	/// ErrorNumber is 0 on success, the agent's error-status when it sent one, or one of the
	/// Err* codes of SNMPManager.
	/// </summary>
	public class SNMPResponse
	{
		public DateTime TimeStamp = DateTime.Now;
		public int ErrorNumber;
		public string ErrorDescription = "";
		public int SNMPErrorStatus;
		public int SNMPErrorIndex;
		public List<COID> OIDs = new List<COID>();
	}
}
