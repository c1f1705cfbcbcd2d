/*
 * A named group of data-collection tasks, passed between domains by serialization.
 */
using System;
using System.Collections.Generic;

namespace CYMEVIA.Diagnostics.Contract
{
   [Serializable]
   public class DataCollectionOption
   {
      public string Name { get; set; }

      public List<DataCollectionOptionTask> Tasks { get; set; }
   }
}
