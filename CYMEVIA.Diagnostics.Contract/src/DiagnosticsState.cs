/*
 * Lifecycle states of a diagnostics run, starting at NotStarted.
 */
namespace CYMEVIA.Diagnostics.Contract
{
   public enum DiagnosticsState
   {
      NotStarted,
      Running,
      Error,
      Timeout,
      Finished,
      Cancelled
   }
}
