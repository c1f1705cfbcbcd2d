// Part of the ValteMex.Net.SNMP stand-in: sends GET and GET-NEXT requests over UDP and decodes
// the answers. SNMP v1 and v2c use the community; SNMPv3 uses the user-based security model
// (RFC 3414: engine discovery, key localisation, HMAC-MD5-96 and HMAC-SHA-96, CBC-DES; RFC 3826:
// CFB-AES-128). AES-192 and AES-256 are refused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ValteMex.Net.SNMP
{
	public class SNMPManager : IDisposable
	{
		/// <summary>ErrorNumber values of failures that carry no SNMP error-status.</summary>
		public const int ErrTimeout = 1001, ErrReport = 1002, ErrFailure = 1003;

		private static readonly string[] ErrorNames = { "noError", "tooBig", "noSuchName", "badValue", "readOnly",
			"genErr", "noAccess", "wrongType", "wrongLength", "wrongEncoding", "wrongValue", "noCreation",
			"inconsistentValue", "resourceUnavailable", "commitFailed", "undoFailed", "authorizationError",
			"notWritable", "inconsistentName" };
		private static readonly string[] UsmStats = { "", "usmStatsUnsupportedSecLevels", "usmStatsNotInTimeWindows",
			"usmStatsUnknownUserNames", "usmStatsUnknownEngineIDs", "usmStatsWrongDigests", "usmStatsDecryptionErrors" };
		private const string UsmStatsPrefix = "1.3.6.1.6.3.15.1.1.";

		private static readonly object s_lock = new object();
		private static int s_requestId = new Random().Next(1, 1 << 30);
		private static ulong s_salt = (ulong)new Random().Next() << 16;
		private static readonly Dictionary<string, Engine> s_engines = new Dictionary<string, Engine>();
		private static readonly Dictionary<string, byte[]> s_keys = new Dictionary<string, byte[]>();

		private class Engine
		{
			public byte[] Id;
			public uint Boots, Time;
			public DateTime At;
			public uint Now { get { return Time + (uint)(DateTime.UtcNow - At).TotalSeconds; } }
		}

		private class ReportException : Exception
		{
			public readonly int Stat;
			public ReportException(int stat, string name) : base("SNMPv3 report " + name) { Stat = stat; }
		}

		public SNMPResponse Query(SNMPRequest request)
		{
			var response = new SNMPResponse();
			try
			{
				IPAddress ip;
				if (!IPAddress.TryParse(request.IPAddress, out ip))
					ip = Dns.GetHostAddresses(request.IPAddress).First(a => a.AddressFamily == AddressFamily.InterNetwork);
				var ep = new IPEndPoint(ip, request.TargetPort);
				byte[] reply;
				Ber.Node pdu;
				if (request.SNMPVersion == 3)
					pdu = QueryV3(ep, request, out reply);
				else
				{
					int id = NextId();
					byte[] msg = Ber.Seq(Ber.Sequence, Ber.Int(request.SNMPVersion == 1 ? 0 : 1),
						Ber.Oct(Encoding.ASCII.GetBytes(request.Community ?? "")), BuildPdu(request, id));
					reply = Exchange(ep, msg, request, buf => Ber.Read(buf, 0).Children()[2].Children()[0].Signed() == id);
					pdu = Ber.Read(reply, 0).Children()[2];
				}
				ReadPdu(pdu, response);
			}
			catch (TimeoutException e)
			{
				Fail(request, response, ErrTimeout, e.Message);
			}
			catch (ReportException e)
			{
				Fail(request, response, ErrReport, e.Message);
			}
			catch (Exception e)
			{
				Fail(request, response, ErrFailure, e.Message);
			}
			return response;
		}

		public void Dispose()
		{
		}

		private static int NextId()
		{
			lock (s_lock) return s_requestId = s_requestId % int.MaxValue + 1;
		}

		private static byte[] BuildPdu(SNMPRequest request, int id)
		{
			byte[][] binds = request.OIDs.Select(o => Ber.Seq(Ber.Sequence, Ber.Oid(o), Ber.Tlv(Ber.Null, new byte[0]))).ToArray();
			byte tag = request.QueryType == SNMPQueryType.GetNext ? Ber.GetNextRequest : Ber.GetRequest;
			return Ber.Seq(tag, Ber.Int(id), Ber.Int(0), Ber.Int(0), Ber.Seq(Ber.Sequence, binds));
		}

		/// <summary>Sends msg and waits for a datagram that accept takes, with the request's timeout and retries.</summary>
		private static byte[] Exchange(IPEndPoint ep, byte[] msg, SNMPRequest request, Func<byte[], bool> accept)
		{
			int waitMs = Math.Max(1, (int)request.Timeout.TotalMilliseconds);
			using (var socket = new Socket(ep.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
			{
				socket.Connect(ep);
				var buf = new byte[65535];
				for (int attempt = 0; attempt <= Math.Max(0, request.Retries); attempt++)
				{
					socket.Send(msg);
					DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
					for (int left = waitMs; left > 0; left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds)
					{
						if (!socket.Poll(left * 1000, SelectMode.SelectRead))
							break;
						int n;
						try { n = socket.Receive(buf); }
						catch (SocketException) { break; } // port unreachable: nothing listens there
						byte[] reply = buf.Take(n).ToArray();
						try
						{
							if (accept(reply)) return reply;
						}
						catch (Exception) { } // not an SNMP message of ours: keep waiting
					}
				}
			}
			throw new TimeoutException("No response from " + ep);
		}

		private static void ReadPdu(Ber.Node pdu, SNMPResponse response)
		{
			List<Ber.Node> parts = pdu.Children();
			response.SNMPErrorStatus = (int)parts[1].Signed();
			response.SNMPErrorIndex = (int)parts[2].Signed();
			if (response.SNMPErrorStatus != 0)
			{
				response.ErrorNumber = response.SNMPErrorStatus;
				response.ErrorDescription = response.SNMPErrorStatus < ErrorNames.Length ? ErrorNames[response.SNMPErrorStatus] : "error " + response.SNMPErrorStatus;
			}
			foreach (Ber.Node bind in parts[3].Children())
			{
				List<Ber.Node> nv = bind.Children();
				response.OIDs.Add(ToCoid(nv[0].OidText(), nv[1]));
			}
		}

		private static COID ToCoid(string oid, Ber.Node v)
		{
			var c = new COID { OID = oid };
			switch (v.Tag)
			{
				case Ber.Integer:
					c.ValueType = SNMPValueType.Integer32;
					c.NumberValue = v.Signed();
					c.Value = c.NumberValue.ToString();
					break;
				case Ber.OctetString:
				case Ber.Opaque:
					byte[] b = v.Bytes();
					c.ValueType = v.Tag == Ber.Opaque ? SNMPValueType.Opaque : SNMPValueType.String;
					c.HexValue = BitConverter.ToString(b).Replace('-', ' ');
					byte[] text = b.Reverse().SkipWhile(x => x == 0).Reverse().ToArray();
					c.Value = text.All(x => (x >= 0x20 && x < 0x7F) || x == '\t' || x == '\r' || x == '\n')
						? Encoding.ASCII.GetString(text) : c.HexValue;
					break;
				case Ber.ObjectId:
					c.ValueType = SNMPValueType.ObjectIdentifier;
					c.Value = v.OidText();
					break;
				case Ber.IpAddress:
					c.ValueType = SNMPValueType.IpAddress;
					c.Value = string.Join(".", v.Bytes());
					break;
				case Ber.Counter32:
				case Ber.Gauge32:
				case Ber.TimeTicks:
				case Ber.Counter64:
					c.ValueType = v.Tag == Ber.Counter32 ? SNMPValueType.Counter32 : v.Tag == Ber.Gauge32 ? SNMPValueType.Gauge32
						: v.Tag == Ber.TimeTicks ? SNMPValueType.TimeTicks : SNMPValueType.Counter64;
					c.NumberValue = v.Unsigned();
					c.Value = c.NumberValue.ToString();
					break;
				case Ber.NoSuchObject:
					c.ValueType = SNMPValueType.OID_TYPE_NOSUCHOBJECT;
					c.Value = "OID_TYPE_NOSUCHOBJECT";
					break;
				case Ber.NoSuchInstance:
					c.ValueType = SNMPValueType.OID_TYPE_NOSUCHINSTANCE;
					c.Value = "OID_TYPE_NOSUCHINSTANCE";
					break;
				case Ber.EndOfMibView:
					// The agent echoes the requested OID; an empty one ends every walk.
					c.ValueType = SNMPValueType.EndOfMibView;
					c.OID = "";
					c.Value = "endOfMibView";
					break;
				default:
					c.ValueType = SNMPValueType.Null;
					break;
			}
			return c;
		}

		private static void Fail(SNMPRequest request, SNMPResponse response, int error, string text)
		{
			response.ErrorNumber = error;
			response.ErrorDescription = text;
			response.OIDs = request.OIDs.Select(o => new COID { OID = o.TrimStart('.') }).ToList();
		}

		// ---------------------------------------------------------------- SNMPv3 (USM)

		private static Ber.Node QueryV3(IPEndPoint ep, SNMPRequest request, out byte[] reply)
		{
			SNMPv3Session s = request.SessionHandle;
			bool auth = s.SecurityFlag != SNMPv3SecurityOption.noAuthNoPriv && s.AuthType != SNMPAuth.None;
			bool priv = auth && s.SecurityFlag == SNMPv3SecurityOption.authPriv && s.PrivacyType != SNMPPriv.None;
			if (priv && s.PrivacyType != SNMPPriv.DES && s.PrivacyType != SNMPPriv.AES128)
				throw new NotSupportedException("Privacy type " + s.PrivacyType + " is not supported");
			string key = ep.ToString();
			for (int round = 0; ; round++)
			{
				Engine engine;
				lock (s_lock) s_engines.TryGetValue(key, out engine);
				if (engine == null)
				{
					engine = Discover(ep, request);
					lock (s_lock) s_engines[key] = engine;
				}
				byte[] authKey = auth ? LocalKey(s.AuthType, s.AuthPassword, engine.Id) : null;
				byte[] privKey = priv ? LocalKey(s.AuthType, s.PrivacyPassword, engine.Id) : null;
				int id = NextId();
				byte[] scoped = Ber.Seq(Ber.Sequence, Ber.Oct(engine.Id), Ber.Oct(Encoding.UTF8.GetBytes(s.ContextName ?? "")), BuildPdu(request, id));
				byte[] msg = BuildV3(id, (byte)(0x04 | (auth ? 1 : 0) | (priv ? 2 : 0)), engine.Boots, engine.Now, engine.Id,
					s.Username ?? "", s.AuthType, authKey, s.PrivacyType, privKey, scoped);
				reply = Exchange(ep, msg, request, buf => (int)Ber.Read(buf, 0).Children()[1].Children()[0].Signed() == id);
				Ber.Node pdu = OpenV3(reply, s.AuthType, authKey, s.PrivacyType, privKey);
				if (pdu.Tag != Ber.Report)
					return pdu;
				string oid = pdu.Children()[3].Children()[0].Children()[0].OidText();
				int stat = oid.StartsWith(UsmStatsPrefix) ? int.Parse(oid.Substring(UsmStatsPrefix.Length).Split('.')[0]) : 0;
				if (round == 0 && (stat == 2 || stat == 4))
				{
					// Clock or engine changed: learn it again and try once more.
					lock (s_lock) s_engines.Remove(key);
					continue;
				}
				throw new ReportException(stat, stat > 0 && stat < UsmStats.Length ? UsmStats[stat] : oid);
			}
		}

		/// <summary>Asks the agent for its engine ID, boots and time with an empty unauthenticated request.</summary>
		private static Engine Discover(IPEndPoint ep, SNMPRequest request)
		{
			int id = NextId();
			byte[] pdu = Ber.Seq(Ber.GetRequest, Ber.Int(id), Ber.Int(0), Ber.Int(0), Ber.Seq(Ber.Sequence));
			byte[] scoped = Ber.Seq(Ber.Sequence, Ber.Oct(null), Ber.Oct(null), pdu);
			byte[] msg = BuildV3(id, 0x04, 0, 0, new byte[0], "", SNMPAuth.None, null, SNMPPriv.None, null, scoped);
			byte[] reply = Exchange(ep, msg, request, buf => (int)Ber.Read(buf, 0).Children()[1].Children()[0].Signed() == id);
			List<Ber.Node> usm = UsmParams(reply);
			return new Engine { Id = usm[0].Bytes(), Boots = (uint)usm[1].Signed(), Time = (uint)usm[2].Signed(), At = DateTime.UtcNow };
		}

		private static List<Ber.Node> UsmParams(byte[] msg)
		{
			return Ber.Read(msg, Ber.Read(msg, 0).Children()[2].Start).Children();
		}

		private static byte[] BuildV3(int id, byte flags, uint boots, uint time, byte[] engineId, string user,
			SNMPAuth authType, byte[] authKey, SNMPPriv privType, byte[] privKey, byte[] scoped)
		{
			byte[] salt = new byte[0];
			byte[] data = scoped;
			if (privKey != null)
				data = Ber.Oct(Crypt(true, privType, privKey, boots, time, ref salt, scoped));
			byte[] usm = Ber.Seq(Ber.Sequence, Ber.Oct(engineId), Ber.Int(boots), Ber.Int(time),
				Ber.Oct(Encoding.UTF8.GetBytes(user)), Ber.Oct(new byte[authKey != null ? 12 : 0]), Ber.Oct(salt));
			byte[] msg = Ber.Seq(Ber.Sequence, Ber.Int(3),
				Ber.Seq(Ber.Sequence, Ber.Int(id), Ber.Int(65507), Ber.Oct(new[] { flags }), Ber.Int(3)), Ber.Oct(usm), data);
			if (authKey != null)
				Array.Copy(Mac(authType, authKey, msg), 0, msg, UsmParams(msg)[4].Start, 12);
			return msg;
		}

		/// <summary>Checks the digest of an answer, decrypts it when needed and returns its PDU.</summary>
		private static Ber.Node OpenV3(byte[] msg, SNMPAuth authType, byte[] authKey, SNMPPriv privType, byte[] privKey)
		{
			List<Ber.Node> top = Ber.Read(msg, 0).Children();
			byte flags = top[1].Children()[2].Bytes()[0];
			List<Ber.Node> usm = UsmParams(msg);
			if ((flags & 1) != 0 && authKey != null)
			{
				byte[] copy = (byte[])msg.Clone();
				Array.Clear(copy, usm[4].Start, usm[4].Length);
				if (usm[4].Length != 12 || !Mac(authType, authKey, copy).SequenceEqual(usm[4].Bytes()))
					throw new ReportException(5, "wrong digest in the answer");
			}
			Ber.Node scoped = top[3];
			if ((flags & 2) != 0 && privKey != null)
			{
				byte[] salt = usm[5].Bytes();
				byte[] plain = Crypt(false, privType, privKey, (uint)usm[1].Signed(), (uint)usm[2].Signed(), ref salt, top[3].Bytes());
				scoped = Ber.Read(plain, 0);
			}
			return scoped.Children()[2];
		}

		private static byte[] Mac(SNMPAuth type, byte[] key, byte[] msg)
		{
			using (HMAC h = type == SNMPAuth.MD5 ? (HMAC)new HMACMD5(key) : new HMACSHA1(key))
				return h.ComputeHash(msg).Take(12).ToArray();
		}

		/// <summary>RFC 3414 A.2: the password stretched to 1 MiB and hashed, then hashed with the engine ID.</summary>
		private static byte[] LocalKey(SNMPAuth type, string password, byte[] engineId)
		{
			if (string.IsNullOrEmpty(password))
				throw new ArgumentException("SNMPv3 password missing");
			string cacheKey = type + "|" + password + "|" + BitConverter.ToString(engineId);
			lock (s_lock)
			{
				byte[] cached;
				if (s_keys.TryGetValue(cacheKey, out cached)) return cached;
			}
			byte[] pw = Encoding.UTF8.GetBytes(password);
			var stretched = new byte[1048576];
			for (int i = 0; i < stretched.Length; i++) stretched[i] = pw[i % pw.Length];
			using (HashAlgorithm h = type == SNMPAuth.MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create())
			{
				byte[] ku = h.ComputeHash(stretched);
				byte[] kul = h.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
				lock (s_lock) s_keys[cacheKey] = kul;
				return kul;
			}
		}

		/// <summary>
		/// CBC-DES (RFC 3414 8.1.1: IV = pre-IV xor salt, salt = boots and a counter) or CFB-AES-128
		/// (RFC 3826: IV = boots, time and salt). Encrypting picks a new salt.
		/// </summary>
		private static byte[] Crypt(bool encrypt, SNMPPriv type, byte[] key, uint boots, uint time, ref byte[] salt, byte[] data)
		{
			if (encrypt)
			{
				ulong next;
				lock (s_lock) next = ++s_salt;
				salt = type == SNMPPriv.DES ? Be32(boots).Concat(Be32((uint)next)).ToArray() : Be32((uint)(next >> 32)).Concat(Be32((uint)next)).ToArray();
			}
			if (salt.Length != 8)
				throw new ReportException(6, "bad privacy parameters");
			if (type == SNMPPriv.DES)
			{
				using (DES des = DES.Create())
				{
					des.Mode = CipherMode.CBC;
					des.Padding = PaddingMode.None;
					byte[] s = salt;
					byte[] iv = key.Skip(8).Take(8).Select((b, i) => (byte)(b ^ s[i])).ToArray();
					byte[] input = encrypt ? data.Concat(new byte[(8 - data.Length % 8) % 8]).ToArray() : data;
					using (ICryptoTransform t = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv))
						return t.TransformFinalBlock(input, 0, input.Length);
				}
			}
			using (Aes aes = Aes.Create())
			{
				aes.Mode = CipherMode.ECB;
				aes.Padding = PaddingMode.None;
				byte[] feedback = Be32(boots).Concat(Be32(time)).Concat(salt).ToArray();
				var output = new byte[data.Length];
				using (ICryptoTransform ecb = aes.CreateEncryptor(key.Take(16).ToArray(), null))
				{
					for (int pos = 0; pos < data.Length; pos += 16)
					{
						byte[] stream = ecb.TransformFinalBlock(feedback, 0, 16);
						int n = Math.Min(16, data.Length - pos);
						for (int i = 0; i < n; i++) output[pos + i] = (byte)(data[pos + i] ^ stream[i]);
						feedback = (encrypt ? output : data).Skip(pos).Take(16).ToArray();
						if (feedback.Length < 16) break;
					}
				}
				return output;
			}
		}

		private static byte[] Be32(uint v)
		{
			return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
		}
	}
}
