// Stand-in for RpcServerApi of TelriLin.Interop.RpcLibrary, the missing wrapper over the Windows RPC
// server runtime (rpcrt4). It serves the same calls on this machine: ncacn_ip_tcp on 127.0.0.1 at the
// port given as endpoint, ncalrpc and ncacn_np over named pipes. It keeps the limits that its
// constructor takes (calls at once, request size) and checks the interface id of each call. It does
// no authentication: AddAuthentication and the anonymous/secure flags are accepted and not applied.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TelriLin.Interop.RpcLibrary
{
	/// <summary>
	/// RPC server for one interface id. Each call runs OnExecute on its own thread and answers with
	/// the bytes it returns.
	/// </summary>
	public class RpcServerApi : IDisposable
	{
		private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(30);

		private readonly Guid _iid;
		private readonly int _maxCalls;
		private readonly int _maxRequestBytes;
		private readonly SemaphoreSlim _calls;
		private readonly List<KeyValuePair<RpcProtseq, string>> _endpoints = new List<KeyValuePair<RpcProtseq, string>>();
		private readonly List<int> _backlogs = new List<int>();
		private readonly List<Thread> _listeners = new List<Thread>();
		private readonly List<TcpListener> _tcpListeners = new List<TcpListener>();
		private CancellationTokenSource _stopping;

		public event RpcExecuteHandler OnExecute;

		public RpcServerApi(Guid iid, int maxCalls, int maxRequestBytes, bool allowAnonTcp, bool secureLocal)
		{
			_iid = iid;
			_maxCalls = maxCalls;
			_maxRequestBytes = maxRequestBytes;
			_calls = new SemaphoreSlim(maxCalls, maxCalls);
		}

		public void AddProtocol(RpcProtseq protocol, string endpoint, int maxCalls, bool secure)
		{
			_endpoints.Add(new KeyValuePair<RpcProtseq, string>(protocol, endpoint));
			_backlogs.Add(maxCalls);
		}

		public void AddAuthentication(RpcAuthentication authType)
		{
		}

		public void StartListening()
		{
			if (_stopping != null)
			{
				return;
			}

			_stopping = new CancellationTokenSource();
			for (var i = 0; i < _endpoints.Count; i++)
			{
				var endpoint = _endpoints[i];
				Thread listener;
				if (endpoint.Key == RpcProtseq.ncacn_ip_tcp)
				{
					// Bound before returning, so a port in use fails the start.
					var tcpListener = new TcpListener(IPAddress.Loopback, int.Parse(endpoint.Value));
					tcpListener.Start(_backlogs[i]);
					_tcpListeners.Add(tcpListener);
					listener = new Thread(() => ListenTcp(tcpListener));
				}
				else
				{
					var pipeName = RpcWire.PipeName(endpoint.Key, endpoint.Value);
					var token = _stopping.Token;
					listener = new Thread(() => ListenPipe(endpoint.Key, pipeName, token));
				}

				listener.IsBackground = true;
				listener.Name = "RpcServerApi " + endpoint.Key + " " + endpoint.Value;
				listener.Start();
				_listeners.Add(listener);
			}
		}

		/// <summary>
		/// Stops accepting calls and waits up to 30 seconds for the calls in progress to end.
		/// </summary>
		public void StopListening()
		{
			if (_stopping == null)
			{
				return;
			}

			_stopping.Cancel();
			_tcpListeners.ForEach(l => l.Stop());
			foreach (var endpoint in _endpoints.Where(e => e.Key != RpcProtseq.ncacn_ip_tcp))
			{
				// A pipe listener sees the stop once a connection wakes it.
				using (var wake = new NamedPipeClientStream(".", RpcWire.PipeName(endpoint.Key, endpoint.Value), PipeDirection.InOut))
				{
					try
					{
						wake.Connect(1000);
					}
					catch (Exception)
					{
						// The listener has already ended.
					}
				}
			}

			_listeners.ForEach(t => t.Join(StopWait));
			_tcpListeners.Clear();
			_listeners.Clear();
			_stopping = null;

			var deadline = DateTime.UtcNow + StopWait;
			while (_calls.CurrentCount < _maxCalls && DateTime.UtcNow < deadline)
			{
				Thread.Sleep(50);
			}
		}

		private void ListenTcp(TcpListener listener)
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (Exception)
				{
					return; // listener stopped
				}

				var info = new RpcClientInfo(RpcProtseq.ncacn_ip_tcp, client.Client.RemoteEndPoint.ToString());
				StartCall(client.GetStream(), info, client);
			}
		}

		private void ListenPipe(RpcProtseq protocol, string pipeName, CancellationToken stopping)
		{
			var pipe = NewPipe(pipeName);
			while (true)
			{
				// The next instance is made before this one connects: the pipe stays open to
				// clients only while one instance of it is not yet connected.
				var next = NewPipe(pipeName);
				try
				{
					pipe.WaitForConnection();
				}
				catch (IOException)
				{
					pipe.Dispose();
					pipe = next;
					continue; // the client left before the connection was made
				}

				if (stopping.IsCancellationRequested)
				{
					pipe.Dispose();
					next.Dispose();
					return;
				}

				StartCall(pipe, new RpcClientInfo(protocol, pipeName), pipe);
				pipe = next;
			}
		}

		private static NamedPipeServerStream NewPipe(string pipeName)
		{
			return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
		}

		private void StartCall(Stream stream, IRpcClientInfo client, IDisposable connection)
		{
			var call = new Thread(() =>
			{
				using (connection)
				{
					try
					{
						Serve(stream, client);
					}
					catch (IOException)
					{
						// The client went away; there is no one to answer.
					}
				}
			});
			call.IsBackground = true;
			call.Start();
		}

		private void Serve(Stream stream, IRpcClientInfo client)
		{
			var iid = new Guid(RpcWire.Read(stream, 16));
			var length = RpcWire.ReadInt(stream);
			if (iid != _iid)
			{
				RpcWire.WriteError(stream, RpcWire.RPC_S_UNKNOWN_IF, "The interface " + iid + " is unknown to this server");
				return;
			}

			if (length < 0 || length > _maxRequestBytes)
			{
				RpcWire.WriteError(stream, RpcWire.RPC_X_BAD_STUB_DATA, "The request of " + length + " bytes is larger than " + _maxRequestBytes + " bytes");
				return;
			}

			var input = RpcWire.Read(stream, length);
			if (!_calls.Wait(0))
			{
				RpcWire.WriteError(stream, RpcWire.RPC_S_SERVER_TOO_BUSY, "The server is busy with " + _maxCalls + " calls");
				return;
			}

			try
			{
				var handler = OnExecute;
				if (handler == null)
				{
					RpcWire.WriteError(stream, RpcWire.RPC_S_SERVER_UNAVAILABLE, "The server has no handler");
					return;
				}

				byte[] output;
				try
				{
					output = handler(client, input);
				}
				catch (Exception ex)
				{
					RpcWire.WriteError(stream, RpcWire.RPC_S_CALL_FAILED, ex.Message);
					return;
				}

				RpcWire.WriteAnswer(stream, RpcWire.RPC_S_OK, output ?? new byte[0]);
			}
			finally
			{
				_calls.Release();
			}
		}

		public void Dispose()
		{
			StopListening();
		}

		private class RpcClientInfo : IRpcClientInfo
		{
			private readonly RpcProtseq _protocol;
			private readonly string _address;

			internal RpcClientInfo(RpcProtseq protocol, string address)
			{
				_protocol = protocol;
				_address = address;
			}

			public override string ToString()
			{
				return _protocol + ":" + _address;
			}
		}
	}
}
