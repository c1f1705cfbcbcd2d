using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace FileCacheServiceAgent.Interface.Utilities
{
  /// <summary>
  /// Passes each call on to the next sink and, before that, puts the caller's IP address into the
  /// call context under ClientIPKey, where the service reads it while it handles the call.
  /// </summary>
  public class ClientIPServerSink : BaseChannelObjectWithProperties, IServerChannelSink
  {
    public const string ClientIPKey = "ClientIPAddress";
    private readonly IServerChannelSink _nextSink;

    public ClientIPServerSink(IServerChannelSink next) => this._nextSink = next;

    public IServerChannelSink NextChannelSink => this._nextSink;

    public ServerProcessing ProcessMessage(
      IServerChannelSinkStack sinkStack,
      IMessage requestMsg,
      ITransportHeaders requestHeaders,
      Stream requestStream,
      out IMessage responseMsg,
      out ITransportHeaders responseHeaders,
      out Stream responseStream)
    {
      object address = requestHeaders?[CommonTransportKeys.IPAddress];
      CallContext.SetData(ClientIPKey, address is IPAddress ip ? ip.ToString() : address as string);
      sinkStack.Push(this, null);
      ServerProcessing serverProcessing = this._nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
      if (serverProcessing != ServerProcessing.Async)
        sinkStack.Pop(this);
      return serverProcessing;
    }

    public void AsyncProcessResponse(
      IServerResponseChannelSinkStack sinkStack,
      object state,
      IMessage msg,
      ITransportHeaders headers,
      Stream stream)
    {
      sinkStack.AsyncProcessResponse(msg, headers, stream);
    }

    public Stream GetResponseStream(
      IServerResponseChannelSinkStack sinkStack,
      object state,
      IMessage msg,
      ITransportHeaders headers)
    {
      return null;
    }
  }
}
