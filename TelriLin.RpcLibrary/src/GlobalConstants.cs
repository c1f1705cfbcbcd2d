/*
 * Exposes one shared DateTime value, DropDeadDate, set to DateTime.MaxValue.
 */
using System;

internal static class GlobalConstants
{
	public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
