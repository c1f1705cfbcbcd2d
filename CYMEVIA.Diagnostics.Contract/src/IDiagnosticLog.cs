/*
 * Sink the contract writes debug messages and caught exceptions to.
 */
using System;

namespace CYMEVIA.Diagnostics.Contract
{
   public interface IDiagnosticLog
   {
      void Debug(object message);

      void DebugFormat(
         string format,
         params object[] args);

      void Error(Exception e);
   }
}
