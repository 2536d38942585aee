/*
 * Stand-in for the SNMP library that the module was built on (not here): our own small SNMP
 * v1/v2c manager. It sends GET, GETNEXT and GETBULK requests as BER over UDP, waits for the
 * response with the same request id and decodes its variable bindings. Only what SnmpClient calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Org.Snmp.Snmp_pp
{
	public enum SnmpVersion
	{
		VERSION1 = 0,
		VERSION2 = 1
	}

	public enum PduType
	{
		GET = 0xA0,
		GETNEXT = 0xA1,
		RESPONSE = 0xA2,
		GETBULK = 0xA5
	}

	/// <summary>Error statuses: those of the protocol, and TIMEOUT for no answer at all.</summary>
	public static class SnmpError
	{
		public const int NO_SUCH_NAME = 2;
		public const int TIMEOUT = -1;
	}

	public class SnmpException : Exception
	{
		public SnmpException(string message, int errorStatus) : base(message)
		{
			ErrorStatus = errorStatus;
		}

		public int ErrorStatus { get; }
	}

	/// <summary>The type of a value; its text is the name that the module compares.</summary>
	public sealed class SmiSyntax
	{
		public static readonly SmiSyntax SMI_SYNTAX_INT32 = new SmiSyntax("INT32");
		public static readonly SmiSyntax SMI_SYNTAX_OCTETS = new SmiSyntax("OCTETS");
		public static readonly SmiSyntax SMI_SYNTAX_NULL = new SmiSyntax("NULL");
		public static readonly SmiSyntax SMI_SYNTAX_OID = new SmiSyntax("OID");
		public static readonly SmiSyntax SMI_SYNTAX_IPADDR = new SmiSyntax("IPADDR");
		public static readonly SmiSyntax SMI_SYNTAX_COUNTER32 = new SmiSyntax("COUNTER32");
		public static readonly SmiSyntax SMI_SYNTAX_GAUGE32 = new SmiSyntax("UINT32");
		public static readonly SmiSyntax SMI_SYNTAX_TIMETICKS = new SmiSyntax("TIMETICKS");
		public static readonly SmiSyntax SMI_SYNTAX_COUNTER64 = new SmiSyntax("UINT64");
		public static readonly SmiSyntax SMI_SYNTAX_NOSUCHOBJECT = new SmiSyntax("NOSUCHOBJECT");
		public static readonly SmiSyntax SMI_SYNTAX_NOSUCHINSTANCE = new SmiSyntax("NOSUCHINSTANCE");
		public static readonly SmiSyntax SMI_SYNTAX_ENDOFMIBVIEW = new SmiSyntax("ENDOFMIBVIEW");

		private readonly string name;

		private SmiSyntax(string name)
		{
			this.name = name;
		}

		public override string ToString()
		{
			return name;
		}
	}

	public abstract class SnmpSyntax
	{
		protected SnmpSyntax(SmiSyntax syntax)
		{
			SmiSyntax = syntax;
		}

		public SmiSyntax SmiSyntax { get; }
	}

	public class Integer32 : SnmpSyntax
	{
		public Integer32(int value) : base(SmiSyntax.SMI_SYNTAX_INT32)
		{
			Value = value;
		}

		public int Value { get; }

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public class OctetStr : SnmpSyntax
	{
		public OctetStr(byte[] bytes) : base(SmiSyntax.SMI_SYNTAX_OCTETS)
		{
			Bytes = bytes;
		}

		public byte[] Bytes { get; }

		public int Length
		{
			get { return Bytes.Length; }
		}

		public override string ToString()
		{
			return Encoding.Latin1.GetString(Bytes);
		}
	}

	/// <summary>A value without content: NULL, or v2c's noSuchObject, noSuchInstance and endOfMibView.</summary>
	public class Null : SnmpSyntax
	{
		private readonly string text;

		public Null() : this(SmiSyntax.SMI_SYNTAX_NULL, "")
		{
		}

		public Null(SmiSyntax syntax, string text) : base(syntax)
		{
			this.text = text;
		}

		public override string ToString()
		{
			return text;
		}
	}

	public class IpAddress : SnmpSyntax
	{
		private readonly byte[] address;

		public IpAddress(byte[] address) : base(SmiSyntax.SMI_SYNTAX_IPADDR)
		{
			this.address = address;
		}

		public override string ToString()
		{
			return string.Join(".", address);
		}
	}

	public class SnmpUInt32 : SnmpSyntax
	{
		public SnmpUInt32(SmiSyntax syntax, uint value) : base(syntax)
		{
			Value = value;
		}

		public uint Value { get; }

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	public class Counter32 : SnmpUInt32
	{
		public Counter32(uint value) : base(SmiSyntax.SMI_SYNTAX_COUNTER32, value)
		{
		}
	}

	public class Gauge32 : SnmpUInt32
	{
		public Gauge32(uint value) : base(SmiSyntax.SMI_SYNTAX_GAUGE32, value)
		{
		}
	}

	public class TimeTicks : SnmpUInt32
	{
		public TimeTicks(uint value) : base(SmiSyntax.SMI_SYNTAX_TIMETICKS, value)
		{
		}
	}

	public class Counter64 : SnmpSyntax
	{
		public Counter64(ulong value) : base(SmiSyntax.SMI_SYNTAX_COUNTER64)
		{
			Value = value;
		}

		public ulong Value { get; }

		public override string ToString()
		{
			return Value.ToString();
		}
	}

	/// <summary>An object identifier, as a name and as a value.</summary>
	public class Oid : SnmpSyntax
	{
		internal readonly uint[] Arcs;

		public Oid(string dotted) : this(dotted.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray())
		{
		}

		internal Oid(uint[] arcs) : base(SmiSyntax.SMI_SYNTAX_OID)
		{
			Arcs = arcs;
		}

		/// <summary>True when every arc of prefix stands at the start of this one.</summary>
		public bool StartsWith(Oid prefix)
		{
			return Arcs.Length >= prefix.Arcs.Length && Arcs.Take(prefix.Arcs.Length).SequenceEqual(prefix.Arcs);
		}

		public override string ToString()
		{
			return string.Join(".", Arcs);
		}
	}

	/// <summary>A variable binding: an OID and its value.</summary>
	public class Vb
	{
		public Vb(Oid oid) : this(oid, new Null())
		{
		}

		internal Vb(Oid oid, SnmpSyntax value)
		{
			Oid = oid;
			Value = value;
		}

		public Oid Oid { get; }
		public SnmpSyntax Value { get; }
	}

	public class Pdu
	{
		/// <summary>The max-repetitions of a GETBULK request; its non-repeaters are 0.</summary>
		public const int BULK_MAX_REPETITIONS = 10;

		public Pdu(PduType type, Vb vb) : this(type, new Vb[] { vb })
		{
		}

		public Pdu(PduType type, Oid oid) : this(type, new Vb(oid))
		{
		}

		public Pdu(PduType type, Vb[] vbs)
		{
			Type = type;
			Vbs = vbs;
		}

		public PduType Type { get; }
		public Vb[] Vbs { get; }
		public int RequestId { get; internal set; }
		public int ErrorStatus { get; internal set; }
		public int ErrorIndex { get; internal set; }

		/// <summary>The same request for the one binding given.</summary>
		public Pdu Clone(Vb vb)
		{
			return new Pdu(Type, new Vb(vb.Oid));
		}
	}

	public class UdpAddress
	{
		public UdpAddress(string host, int port)
		{
			IPAddress address;
			if (!IPAddress.TryParse(host, out address))
			{
				IPAddress[] addresses = Dns.GetHostAddresses(host);
				address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
			}
			EndPoint = new IPEndPoint(address, port);
		}

		public IPEndPoint EndPoint { get; }
	}

	public class CTarget
	{
		public CTarget(UdpAddress address, SnmpVersion version, string readCommunity, string writeCommunity, int retries, int timeout)
		{
			Address = address;
			Version = version;
			ReadCommunity = readCommunity;
			WriteCommunity = writeCommunity;
			Retries = retries;
			Timeout = timeout;
		}

		public UdpAddress Address { get; }
		public SnmpVersion Version { get; }
		public string ReadCommunity { get; }
		public string WriteCommunity { get; }
		public int Retries { get; }
		/// <summary>Milliseconds to wait for each try's answer.</summary>
		public int Timeout { get; }
	}

	/// <summary>Sends requests to a target and waits for their responses.</summary>
	public class Snmp : IDisposable
	{
		private static int lastRequestId = Environment.TickCount & 0xFFFF;
		private Socket socket;

		/// <param name="option">kept for the callers' signature; this stand-in has no options.</param>
		public Snmp(bool option)
		{
		}

		/// <summary>
		/// Sends the request, and again after each timeout as many times as the target's retries
		/// say. Throws SnmpException with the response's error-status, or with TIMEOUT when no
		/// response came.
		/// </summary>
		public Pdu Invoke(Pdu request, CTarget target)
		{
			int requestId = Interlocked.Increment(ref lastRequestId) & 0x7FFFFFFF;
			byte[] message = Ber.EncodeRequest(request, requestId, target);
			IPEndPoint endPoint = target.Address.EndPoint;
			if (socket == null)
			{
				socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
			}
			byte[] buffer = new byte[65535];
			for (int attempt = 0; attempt <= target.Retries; attempt++)
			{
				socket.SendTo(message, endPoint);
				DateTime deadline = DateTime.UtcNow.AddMilliseconds(target.Timeout);
				int remaining;
				while ((remaining = (int) (deadline - DateTime.UtcNow).TotalMilliseconds) > 0
					&& socket.Poll(remaining * 1000, SelectMode.SelectRead))
				{
					int length;
					try
					{
						length = socket.Receive(buffer);
					}
					catch (SocketException)
					{
						// an ICMP error such as port unreachable: no answer on this try
						continue;
					}
					Pdu response = Ber.DecodeResponse(buffer, length);
					if (response.RequestId != requestId)
					{
						continue;
					}
					if (response.ErrorStatus != 0)
					{
						throw new SnmpException("SNMP error-status " + response.ErrorStatus + " at index " + response.ErrorIndex, response.ErrorStatus);
					}
					return response;
				}
			}
			throw new SnmpException("No response from " + endPoint + " after " + (target.Retries + 1) + " tries", SnmpError.TIMEOUT);
		}

		public void Dispose()
		{
			if (socket != null)
			{
				socket.Dispose();
			}
		}
	}

	/// <summary>SNMP's BER encoding of messages.</summary>
	internal static class Ber
	{
		private const int INTEGER = 0x02, OCTET_STRING = 0x04, NULL = 0x05, OBJECT_IDENTIFIER = 0x06, SEQUENCE = 0x30;

		public static byte[] EncodeRequest(Pdu pdu, int requestId, CTarget target)
		{
			bool bulk = pdu.Type == PduType.GETBULK;
			MemoryStream bindings = new MemoryStream();
			foreach (Vb vb in pdu.Vbs)
			{
				bindings.Write(Tlv(SEQUENCE, Tlv(OBJECT_IDENTIFIER, EncodeOid(vb.Oid)), Tlv(NULL)));
			}
			byte[] body = Tlv((int) pdu.Type, Integer(requestId), Integer(0), Integer(bulk ? Pdu.BULK_MAX_REPETITIONS : 0), Tlv(SEQUENCE, bindings.ToArray()));
			return Tlv(SEQUENCE, Integer((int) target.Version), Tlv(OCTET_STRING, Encoding.ASCII.GetBytes(target.ReadCommunity)), body);
		}

		public static Pdu DecodeResponse(byte[] data, int length)
		{
			int pos = 0;
			int tag;
			ReadHeader(data, ref pos, out tag); // message
			ReadContent(data, ref pos, out tag); // version
			ReadContent(data, ref pos, out tag); // community
			ReadHeader(data, ref pos, out tag); // PDU
			int requestId = (int) Signed(ReadContent(data, ref pos, out tag));
			int errorStatus = (int) Signed(ReadContent(data, ref pos, out tag));
			int errorIndex = (int) Signed(ReadContent(data, ref pos, out tag));
			int end = pos + ReadHeader(data, ref pos, out tag);
			List<Vb> vbs = new List<Vb>();
			while (pos < Math.Min(end, length))
			{
				ReadHeader(data, ref pos, out tag);
				Oid oid = DecodeOid(ReadContent(data, ref pos, out tag));
				byte[] content = ReadContent(data, ref pos, out tag);
				vbs.Add(new Vb(oid, DecodeValue(tag, content)));
			}
			Pdu pdu = new Pdu(PduType.RESPONSE, vbs.ToArray());
			pdu.RequestId = requestId;
			pdu.ErrorStatus = errorStatus;
			pdu.ErrorIndex = errorIndex;
			return pdu;
		}

		private static SnmpSyntax DecodeValue(int tag, byte[] content)
		{
			switch (tag)
			{
				case INTEGER: return new Integer32((int) Signed(content));
				case NULL: return new Null();
				case OBJECT_IDENTIFIER: return DecodeOid(content);
				case 0x40: return new IpAddress(content);
				case 0x41: return new Counter32((uint) Unsigned(content));
				case 0x42: return new Gauge32((uint) Unsigned(content));
				case 0x43: return new TimeTicks((uint) Unsigned(content));
				case 0x46: return new Counter64(Unsigned(content));
				case 0x80: return new Null(SmiSyntax.SMI_SYNTAX_NOSUCHOBJECT, "noSuchObject");
				case 0x81: return new Null(SmiSyntax.SMI_SYNTAX_NOSUCHINSTANCE, "noSuchInstance");
				case 0x82: return new Null(SmiSyntax.SMI_SYNTAX_ENDOFMIBVIEW, "endOfMibView");
				default: return new OctetStr(content); // OCTET STRING, and Opaque as its bytes
			}
		}

		/// <summary>Reads a tag and length; pos is left at the content, whose length is returned.</summary>
		private static int ReadHeader(byte[] data, ref int pos, out int tag)
		{
			tag = data[pos++];
			int length = data[pos++];
			if ((length & 0x80) != 0)
			{
				int count = length & 0x7F;
				length = 0;
				while (count-- > 0)
				{
					length = (length << 8) | data[pos++];
				}
			}
			return length;
		}

		private static byte[] ReadContent(byte[] data, ref int pos, out int tag)
		{
			int length = ReadHeader(data, ref pos, out tag);
			byte[] content = new byte[length];
			Array.Copy(data, pos, content, 0, length);
			pos += length;
			return content;
		}

		private static long Signed(byte[] content)
		{
			long value = content.Length > 0 && (content[0] & 0x80) != 0 ? -1 : 0;
			foreach (byte b in content)
			{
				value = (value << 8) | b;
			}
			return value;
		}

		private static ulong Unsigned(byte[] content)
		{
			ulong value = 0;
			foreach (byte b in content)
			{
				value = (value << 8) | b;
			}
			return value;
		}

		private static Oid DecodeOid(byte[] content)
		{
			List<uint> arcs = new List<uint>();
			uint arc = 0;
			foreach (byte b in content)
			{
				arc = (arc << 7) | (uint) (b & 0x7F);
				if ((b & 0x80) == 0)
				{
					if (arcs.Count == 0)
					{
						arcs.Add(arc < 80 ? arc / 40 : 2);
						arcs.Add(arc < 80 ? arc % 40 : arc - 80);
					}
					else
					{
						arcs.Add(arc);
					}
					arc = 0;
				}
			}
			return new Oid(arcs.ToArray());
		}

		private static byte[] EncodeOid(Oid oid)
		{
			MemoryStream content = new MemoryStream();
			uint[] arcs = oid.Arcs;
			for (int i = 1; i < arcs.Length; i++)
			{
				uint arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
				for (int shift = 28; shift > 0; shift -= 7)
				{
					if (arc >> shift != 0) // this group and every lower one are written
					{
						content.WriteByte((byte) (0x80 | ((arc >> shift) & 0x7F)));
					}
				}
				content.WriteByte((byte) (arc & 0x7F));
			}
			return content.ToArray();
		}

		private static byte[] Integer(long value)
		{
			List<byte> bytes = new List<byte>(BitConverter.GetBytes(value).Reverse());
			while (bytes.Count > 1 && ((bytes[0] == 0 && (bytes[1] & 0x80) == 0) || (bytes[0] == 0xFF && (bytes[1] & 0x80) != 0)))
			{
				bytes.RemoveAt(0);
			}
			return Tlv(INTEGER, bytes.ToArray());
		}

		private static byte[] Tlv(int tag, params byte[][] parts)
		{
			byte[] content = parts.SelectMany(p => p).ToArray();
			MemoryStream tlv = new MemoryStream();
			tlv.WriteByte((byte) tag);
			if (content.Length < 0x80)
			{
				tlv.WriteByte((byte) content.Length);
			}
			else
			{
				byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
				tlv.WriteByte((byte) (0x80 | length.Length));
				tlv.Write(length);
			}
			tlv.Write(content);
			return tlv.ToArray();
		}
	}
}
