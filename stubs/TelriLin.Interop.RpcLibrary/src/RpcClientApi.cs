// Stand-in for RpcClientApi of TelriLin.Interop.RpcLibrary, the missing wrapper over the Windows RPC
// client runtime (rpcrt4). It calls an RpcServerApi of this stand-in on this machine. AuthenticateAs
// is accepted and not applied: the stand-in server authenticates no one.
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelriLin.Interop.RpcLibrary
{
	/// <summary>
	/// Client of one interface id at one endpoint. Each Execute is one call on a new connection; a
	/// failed call throws Win32Exception with the RPC error code.
	/// </summary>
	public class RpcClientApi : IDisposable
	{
		private const int ConnectTimeoutMilliseconds = 10000;

		private readonly Guid _iid;
		private readonly RpcProtseq _protocol;
		private readonly string _server;
		private readonly string _endpoint;

		public RpcClientApi(Guid iid, RpcProtseq protocol, string server, string endpoint)
		{
			_iid = iid;
			_protocol = protocol;
			_server = string.IsNullOrEmpty(server) ? "127.0.0.1" : server;
			_endpoint = endpoint;
		}

		public void AuthenticateAs(string serverPrincipalName, NetworkCredential credentials, RpcProtectionLevel level, params RpcAuthentication[] authTypes)
		{
		}

		public byte[] Execute(byte[] input)
		{
			using (var connection = Connect())
			{
				var stream = connection is TcpClient tcp ? tcp.GetStream() : (Stream)connection;
				try
				{
					RpcWire.Write(stream, _iid.ToByteArray(), input);
				}
				catch (IOException)
				{
					// A server that refuses the request closes before reading it all; its answer
					// says why.
				}

				var status = RpcWire.ReadInt(stream);
				var output = RpcWire.Read(stream, RpcWire.ReadInt(stream));
				if (status != RpcWire.RPC_S_OK)
				{
					throw new Win32Exception(status, Encoding.UTF8.GetString(output));
				}

				return output;
			}
		}

		private IDisposable Connect()
		{
			try
			{
				if (_protocol == RpcProtseq.ncacn_ip_tcp)
				{
					var client = new TcpClient();
					if (!client.ConnectAsync(_server, int.Parse(_endpoint)).Wait(ConnectTimeoutMilliseconds))
					{
						client.Close();
						throw new TimeoutException("No answer from " + _server + ":" + _endpoint);
					}

					return client;
				}

				var pipe = new NamedPipeClientStream(".", RpcWire.PipeName(_protocol, _endpoint), PipeDirection.InOut);
				pipe.Connect(ConnectTimeoutMilliseconds);
				return pipe;
			}
			catch (Exception ex)
			{
				throw new Win32Exception(RpcWire.RPC_S_SERVER_UNAVAILABLE, "The RPC server " + _protocol + ":" + _server + "[" + _endpoint + "] is unavailable: " + ex.GetBaseException().Message);
			}
		}

		public void Dispose()
		{
		}
	}
}
