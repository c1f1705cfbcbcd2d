using System;

// ReSharper disable once InconsistentNaming
internal static class GlobalConstants
{
    /// <summary>
    /// DateTime.MaxValue means no comparison against this date ever passes it, so it never sets a
    /// cutoff.
    /// </summary>
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
