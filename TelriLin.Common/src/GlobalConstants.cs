/*
 * Exposes DropDeadDate, which the static constructor sets to DateTime.MaxValue.
 */
using System;

static class GlobalConstants
{
    public static readonly DateTime DropDeadDate;

    static GlobalConstants()
    {
        DropDeadDate = DateTime.MaxValue;
    }
}
