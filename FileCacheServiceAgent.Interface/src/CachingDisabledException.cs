/*
 * Remoting exception raised when update caching is switched off. Its only state is an optional
 * detail string, which is appended to a fixed prefix in Message and carried through serialization.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace FileCacheServiceAgent.Interface
{
  [Serializable]
  public class CachingDisabledException : RemotingException
  {
    private readonly string _internalMessage;

    public CachingDisabledException() => this._internalMessage = string.Empty;

    public CachingDisabledException(string message) => this._internalMessage = message;

    public CachingDisabledException(SerializationInfo info, StreamingContext context)
    {
      this._internalMessage = (string) info.GetValue(nameof (_internalMessage), typeof (string));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue(nameof (_internalMessage), this._internalMessage);
    }

    /// <summary>
    /// For example, the default constructor stores an empty detail, so Message is just the prefix.
    /// </summary>
    public override string Message => "Updates caching is disabled. " + this._internalMessage;
  }
}
