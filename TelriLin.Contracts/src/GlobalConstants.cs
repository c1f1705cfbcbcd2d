/*
 * DropDeadDate is DateTime.MaxValue, the latest value DateTime can hold.
 */
using System;

static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
