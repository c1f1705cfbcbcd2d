/*
 * Serializable settings for one run: a log-age cutoff in days, an optional output zip path, and
 * group and task filters.
 */
using System;
using System.Collections.Generic;

namespace CYMEVIA.Diagnostics.Contract
{
   [Serializable]
   public class ExecutionParameters
   {
      public int IgnoreFilesOlderThanDays { get; set; }

      public string ZipFilePath { get; set; }

      public List<string> IncludedGroups { get; set; }

      public List<string> IncludedTasks { get; set; }
   }
}
