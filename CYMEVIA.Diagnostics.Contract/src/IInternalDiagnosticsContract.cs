/*
 * Operations the engine's entry type exposes across the domain boundary. Each call receives the
 * engine folder path.
 */
using System.Collections.Generic;

namespace CYMEVIA.Diagnostics.Contract
{
   public interface IInternalDiagnosticsContract
   {
      void RunDiagnostics(
         string enginePath,
         string filePath,
         ProgressInfo progressInfo,
         ExecutionParameters executionParameters);

      List<DataCollectionOption> GetDataCollectionOptions(string enginePath);
   }
}
