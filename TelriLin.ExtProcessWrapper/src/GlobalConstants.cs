/*
 * Holds DateTime.MaxValue as one shared, read-only date constant.
 */
using System;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
