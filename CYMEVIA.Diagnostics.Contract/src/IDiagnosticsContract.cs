/*
 * Operations for starting, monitoring, cancelling and collecting one diagnostics run.
 * DiagnosticsContract implements them over the cross-domain proxy.
 */
using System.Collections.Generic;

namespace CYMEVIA.Diagnostics.Contract
{
   public interface IDiagnosticsContract
   {
      void RunDiagnostics(
         ExecutionParameters executionParameters);

      void CancelDiagnostics(DiagnosticsState reason);

      ProgressInfo GetProgress();

      string GetDiagnosticsResult();

      void Cleanup();

      List<DataCollectionOption> GetDataCollectionOptions();
   }
}
