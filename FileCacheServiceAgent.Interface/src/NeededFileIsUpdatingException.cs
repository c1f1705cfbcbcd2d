/*
 * Remoting exception that UpdateService.Download raises when one specially listed uuid is
 * requested while needed files are being updated. Message puts a fixed sentence before the stored
 * detail.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;

namespace FileCacheServiceAgent.Interface
{
  [Serializable]
  public class NeededFileIsUpdatingException : RemotingException
  {
    private readonly string _internalMessage;

    public NeededFileIsUpdatingException() => this._internalMessage = string.Empty;

    public NeededFileIsUpdatingException(string message) => this._internalMessage = message;

    public NeededFileIsUpdatingException(
      SerializationInfo info,
      StreamingContext context)
    {
      this._internalMessage = (string) info.GetValue(nameof (_internalMessage), typeof (string));
    }

    /// <summary>
    /// Only the detail string is written here, and the serialization constructor reads it back
    /// under the same name.
    /// </summary>
    public override void GetObjectData(
      SerializationInfo info,
      StreamingContext context)
    {
      info.AddValue(nameof (_internalMessage), this._internalMessage);
    }

    public override string Message => "File is being updated. " + this._internalMessage;
  }
}
