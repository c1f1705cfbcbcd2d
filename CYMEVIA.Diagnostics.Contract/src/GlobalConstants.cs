using System;

// Note: namespaceless type, usable anywhere
internal static class GlobalConstants
{
   /// <summary>
   /// DateTime.MaxValue, so any comparison against this date never treats it as passed.
   /// </summary>
   public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
