/*
 * Defines a cutoff date set to DateTime.MaxValue, so it is never reached.
 */
using System;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
