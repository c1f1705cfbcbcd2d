// Part of the ValteMex.Net.SNMP stand-in: the BER encoding of SNMP messages (X.690 subset used
// by SNMP: INTEGER, OCTET STRING, NULL, OBJECT IDENTIFIER, SEQUENCE and the SNMP tagged types).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValteMex.Net.SNMP
{
	internal static class Ber
	{
		public const byte Integer = 0x02, OctetString = 0x04, Null = 0x05, ObjectId = 0x06, Sequence = 0x30;
		public const byte IpAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46;
		public const byte NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82;
		public const byte GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2, Report = 0xA8;

		public static byte[] Tlv(byte tag, byte[] value)
		{
			var ms = new MemoryStream();
			ms.WriteByte(tag);
			if (value.Length < 0x80)
				ms.WriteByte((byte)value.Length);
			else
			{
				byte[] len = BitConverter.GetBytes(value.Length).Reverse().SkipWhile(b => b == 0).ToArray();
				ms.WriteByte((byte)(0x80 | len.Length));
				ms.Write(len, 0, len.Length);
			}
			ms.Write(value, 0, value.Length);
			return ms.ToArray();
		}

		public static byte[] Seq(byte tag, params byte[][] items)
		{
			return Tlv(tag, items.SelectMany(i => i).ToArray());
		}

		public static byte[] Int(long v)
		{
			var bytes = new List<byte>(BitConverter.GetBytes(v).Reverse());
			while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
				bytes.RemoveAt(0);
			return Tlv(Integer, bytes.ToArray());
		}

		public static byte[] Oct(byte[] v) { return Tlv(OctetString, v ?? new byte[0]); }

		public static byte[] Oid(string oid)
		{
			uint[] parts = oid.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray();
			if (parts.Length < 2)
				throw new FormatException("OID needs at least two parts: " + oid);
			var body = new List<byte> { (byte)(parts[0] * 40 + parts[1]) };
			foreach (uint p in parts.Skip(2))
			{
				var sub = new List<byte> { (byte)(p & 0x7F) };
				for (uint rest = p >> 7; rest > 0; rest >>= 7)
					sub.Insert(0, (byte)(0x80 | (rest & 0x7F)));
				body.AddRange(sub);
			}
			return Tlv(ObjectId, body.ToArray());
		}

		/// <summary>One decoded element: its tag and where its value lies in the buffer.</summary>
		public struct Node
		{
			public byte Tag;
			public byte[] Buf;
			public int Start, Length;
			public int End { get { return Start + Length; } }

			public byte[] Bytes() { var b = new byte[Length]; Array.Copy(Buf, Start, b, 0, Length); return b; }

			public List<Node> Children()
			{
				var list = new List<Node>();
				for (int pos = Start; pos < End; pos = list[list.Count - 1].End)
					list.Add(Read(Buf, pos));
				return list;
			}

			public long Signed()
			{
				long v = Length > 0 && Buf[Start] >= 0x80 ? -1 : 0;
				for (int i = Start; i < End; i++) v = (v << 8) | Buf[i];
				return v;
			}

			public ulong Unsigned()
			{
				ulong v = 0;
				for (int i = Start; i < End; i++) v = (v << 8) | Buf[i];
				return v;
			}

			public string OidText()
			{
				if (Length == 0) return "";
				var parts = new List<ulong> { (ulong)Math.Min(Buf[Start] / 40, 2), 0 };
				parts[1] = (ulong)Buf[Start] - parts[0] * 40;
				ulong cur = 0;
				for (int i = Start + 1; i < End; i++)
				{
					cur = (cur << 7) | (uint)(Buf[i] & 0x7F);
					if ((Buf[i] & 0x80) == 0) { parts.Add(cur); cur = 0; }
				}
				return string.Join(".", parts);
			}
		}

		public static Node Read(byte[] buf, int pos)
		{
			if (pos + 2 > buf.Length) throw new InvalidDataException("BER element cut short");
			var n = new Node { Tag = buf[pos], Buf = buf };
			int len = buf[pos + 1];
			pos += 2;
			if (len >= 0x80)
			{
				int count = len & 0x7F;
				len = 0;
				for (int i = 0; i < count; i++) len = (len << 8) | buf[pos++];
			}
			n.Start = pos;
			n.Length = len;
			if (n.End > buf.Length) throw new InvalidDataException("BER length beyond the message");
			return n;
		}
	}
}
