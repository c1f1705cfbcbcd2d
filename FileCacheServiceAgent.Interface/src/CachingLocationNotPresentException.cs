/*
 * Remoting exception raised when the cache location is missing. It keeps one detail string, writes
 * it in GetObjectData and reads it back in the serialization constructor under the same name, so
 * those two names must stay equal.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace FileCacheServiceAgent.Interface
{
  [Serializable]
  public class CachingLocationNotPresentException : RemotingException
  {
    private readonly string _internalMessage;

    public CachingLocationNotPresentException() => this._internalMessage = string.Empty;

    public CachingLocationNotPresentException(string message) => this._internalMessage = message;

    public CachingLocationNotPresentException(
      SerializationInfo info,
      StreamingContext context)
    {
      this._internalMessage = (string) info.GetValue(nameof (_internalMessage), typeof (string));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue(nameof (_internalMessage), this._internalMessage);
    }

    /// <summary>
    /// The detail follows the prefix's trailing space directly.
    /// </summary>
    public override string Message => "Caching location is not present. " + this._internalMessage;
  }
}
