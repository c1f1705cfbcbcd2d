/*
 * One selectable data-collection task with its check state and category names.
 */
using System;
using System.Collections.Generic;

namespace CYMEVIA.Diagnostics.Contract
{
   [Serializable]
   public class DataCollectionOptionTask
   {
      public string Name { get; set; }

      public bool IsChecked { get; set; }

      public List<string> Categories { get; set; }
   }
}
