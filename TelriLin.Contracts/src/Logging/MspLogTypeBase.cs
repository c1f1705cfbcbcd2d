namespace TelriLin.Contracts.Logging
{
    // ReSharper disable once InconsistentNaming
    public class MspLogTypeBase
    {
        /// <summary>
        /// Common base for the logging category marker types.
        /// </summary>
        public MspLogTypeBase() { }
    }
}
