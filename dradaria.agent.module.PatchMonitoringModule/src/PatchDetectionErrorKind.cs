using System;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// Flags type: values combine with bitwise OR and are tested with HasFlag or a bitwise AND.
    /// </summary>
    [Flags]
    public enum PatchDetectionErrorKind
    {
        Wua = 1,
        Cymevia = 1 << 1,
        /// <summary>
        /// All sets the low ten bits, value 1023, so it covers Wua, Cymevia and up to eight more future
        /// bits.
        /// </summary>
        All = (1 << 10) - 1
    }
}
