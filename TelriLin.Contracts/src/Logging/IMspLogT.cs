namespace TelriLin.Contracts.Logging
{
    /// <summary>
    /// Logger of one logging category; the category marker type names the logger.
    /// </summary>
    public interface IMspLogT<T> : IMspLog where T : MspLogTypeBase
    {
    }

    /// <summary>
    /// The same logger under the name that the send queue uses.
    /// </summary>
    public interface IMspLog<T> : IMspLogT<T> where T : MspLogTypeBase
    {
    }
}
