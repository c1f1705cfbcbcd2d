using TelriLin.Contracts.Logging;

namespace TelriLin.Logging
{
    /// <summary>
    /// Logger of one logging category, named after the category marker type.
    /// </summary>
    public class MspLogT<T> : MspLog, IMspLog<T> where T : MspLogTypeBase
    {
        public MspLogT() : base(typeof(T).Name) { }
    }
}
