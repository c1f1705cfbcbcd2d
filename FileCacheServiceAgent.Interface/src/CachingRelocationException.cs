/*
 * Remoting exception meaning cached data is being relocated. Message joins a fixed sentence with
 * an optional detail string, and that detail is the only field saved and restored during
 * serialization.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace FileCacheServiceAgent.Interface
{
  [Serializable]
  public class CachingRelocationException : RemotingException
  {
    private readonly string _internalMessage;

    public CachingRelocationException() => this._internalMessage = string.Empty;

    public CachingRelocationException(string message) => this._internalMessage = message;

    public CachingRelocationException(SerializationInfo info, StreamingContext context)
    {
      this._internalMessage = (string) info.GetValue(nameof (_internalMessage), typeof (string));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue(nameof (_internalMessage), this._internalMessage);
    }

    /// <summary>
    /// UpdateService throws this with the default constructor, so callers there see only the
    /// prefix.
    /// </summary>
    public override string Message => "Caching data is being relocated. " + this._internalMessage;
  }
}
