// Stand-in for the Windows RPC wire (rpcrt4), shared by RpcServerApi and RpcClientApi.
// A request is the 16-byte interface id, a 4-byte length and the bytes; an answer is a 4-byte
// status (0 or a Win32 RPC error code), a 4-byte length and the bytes (the UTF-8 error text when
// the status is not 0). One call per connection.
using System;
using System.IO;
using System.Text;

namespace TelriLin.Interop.RpcLibrary
{
	internal static class RpcWire
	{
		internal const int RPC_S_OK = 0;
		internal const int RPC_S_UNKNOWN_IF = 1717;
		internal const int RPC_S_SERVER_UNAVAILABLE = 1722;
		internal const int RPC_S_SERVER_TOO_BUSY = 1723;
		internal const int RPC_S_CALL_FAILED = 1726;
		internal const int RPC_X_BAD_STUB_DATA = 1783;

		/// <summary>
		/// Pipe name of a local endpoint. A ncacn_np endpoint "\pipe\Name" is the pipe "Name"; local
		/// RPC endpoints live apart from named pipes, as they do on Windows.
		/// </summary>
		internal static string PipeName(RpcProtseq protocol, string endpoint)
		{
			const string pipePrefix = @"\pipe\";
			if (protocol == RpcProtseq.ncalrpc)
			{
				return "LRPC-" + endpoint;
			}

			return endpoint.StartsWith(pipePrefix, StringComparison.OrdinalIgnoreCase) ? endpoint.Substring(pipePrefix.Length) : endpoint;
		}

		internal static void Write(Stream stream, byte[] head, byte[] body)
		{
			var length = BitConverter.GetBytes(body.Length);
			var frame = new byte[head.Length + 4 + body.Length];
			Buffer.BlockCopy(head, 0, frame, 0, head.Length);
			Buffer.BlockCopy(length, 0, frame, head.Length, 4);
			Buffer.BlockCopy(body, 0, frame, head.Length + 4, body.Length);
			stream.Write(frame, 0, frame.Length);
			stream.Flush();
		}

		internal static void WriteAnswer(Stream stream, int status, byte[] body)
		{
			Write(stream, BitConverter.GetBytes(status), body);
		}

		internal static void WriteError(Stream stream, int status, string message)
		{
			WriteAnswer(stream, status, Encoding.UTF8.GetBytes(message));
		}

		internal static byte[] Read(Stream stream, int count)
		{
			var buffer = new byte[count];
			var done = 0;
			while (done < count)
			{
				var read = stream.Read(buffer, done, count - done);
				if (read <= 0)
				{
					throw new EndOfStreamException("The RPC connection was closed after " + done + " of " + count + " bytes");
				}

				done += read;
			}

			return buffer;
		}

		internal static int ReadInt(Stream stream)
		{
			return BitConverter.ToInt32(Read(stream, 4), 0);
		}
	}
}
