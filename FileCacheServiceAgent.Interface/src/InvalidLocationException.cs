/*
 * Remoting exception for a rejected file location. UpdateService.Download passes the offending
 * path as the detail, and that string is serialized and restored by name.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace FileCacheServiceAgent.Interface
{
  [Serializable]
  public class InvalidLocationException : RemotingException
  {
    private readonly string _internalMessage;

    public InvalidLocationException() => this._internalMessage = string.Empty;

    public InvalidLocationException(string message) => this._internalMessage = message;

    public InvalidLocationException(SerializationInfo info, StreamingContext context)
    {
      this._internalMessage = (string) info.GetValue(nameof (_internalMessage), typeof (string));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue(nameof (_internalMessage), this._internalMessage);
    }

    /// <summary>
    /// The prefix has no closing punctuation, so a path "x.bin" gives "Invalid location x.bin", and
    /// a null or empty path leaves only "Invalid location ".
    /// </summary>
    public override string Message => "Invalid location " + this._internalMessage;
  }
}
