/*
 * Remoting server sink provider that builds a ClientIPServerSink around the sink the next provider
 * in the chain creates, or around null when it is the last provider.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;

namespace FileCacheServiceAgent.Interface.Utilities
{
  public class ClientIPServerSinkProvider : IServerChannelSinkProvider
  {
    private IServerChannelSinkProvider _nextProvider;

    public ClientIPServerSinkProvider()
    {
    }

    /// <summary>
    /// Accepts the configuration arguments that remoting passes to providers but ignores them.
    /// </summary>
    public ClientIPServerSinkProvider(IDictionary properties, ICollection providerData)
    {
    }

    public IServerChannelSinkProvider Next
    {
      get => this._nextProvider;
      set => this._nextProvider = value;
    }

    public IServerChannelSink CreateSink(IChannelReceiver channel)
    {
      IServerChannelSink nextSink = null;
      if (this._nextProvider != null)
        nextSink = this._nextProvider.CreateSink(channel);
      return new ClientIPServerSink(nextSink);
    }

    public void GetChannelData(IChannelDataStore channelData)
    {
    }
  }
}
