/*
 * Runs one diagnostics collection through a proxy in a separate application domain and watches it
 * for stalls. RunDiagnostics starts a worker thread that calls the proxy with a shared
 * ProgressInfo, which the other domain updates by reference. It also starts a repeating timer that
 * compares the time since the last progress update with the timeout. A stall, or a caller's
 * CancelDiagnostics, aborts the worker, stops the timer, unloads the domain and deletes the output
 * zip. Each instance runs at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CYMEVIA.Diagnostics.Contract
{
   public sealed class DiagnosticsContract : IDiagnosticsContract, IDisposable
   {
      private readonly IDiagnosticLog log;
      private string filePath;
      private readonly ProgressInfo progress;
      private System.Threading.Thread currentThread;
      private ExecutionParameters executionParameters;
      private System.Timers.Timer timer;
      private readonly IInternalDiagnosticsContract proxy;
      private readonly AssemblyResolver resolver;
      private AppDomain domain;

      public string EnginePath { get; set; }

      /// <summary>
      /// The check interval takes effect only if this is called before RunDiagnostics builds the
      /// timer. The timeout is read on every tick, so a later change still applies.
      /// </summary>
      public void SetTimeoutParameters(
         int timeoutCheckInterval,
         int timeout)
      {
         timeoutIntervalMs = timeout;
         timerInterval = timeoutCheckInterval;
      }

      /// <summary>
      /// By default the timer checks every 1000 ms and times out after 1,500,000 ms (25 minutes)
      /// without a progress update.
      /// </summary>
      private int timerInterval = 1000;
      private int timeoutIntervalMs = 1500000;

      internal DiagnosticsContract(
         IInternalDiagnosticsContract proxy,
         AppDomain appDomain,
         AssemblyResolver resolver,
         IDiagnosticLog log)
      {
         this.log = log;
         this.proxy = proxy;
         this.resolver = resolver;
         domain = appDomain;
         progress = new ProgressInfo();
      }

      public void Dispose()
      {
         Dispose(true);
      }

      public void RunDiagnostics(ExecutionParameters p)
      {
         try
         {
            // A rejected repeat call does not reach the caller as an exception. It is logged, and
            // the state becomes Error unless it is Timeout.
            if (progress.State != DiagnosticsState.NotStarted)
            {
               throw new InvalidOperationException("Diagnostics has already been started");
            }

            executionParameters = p;
            // Without a caller path, output goes to a new GUID-named .zip in the temp folder.
            filePath = string.IsNullOrEmpty(executionParameters.ZipFilePath)
               ? CreateRandomFilePath()
               : executionParameters.ZipFilePath;
            log.DebugFormat("Diagnostics will be generated to {0}, ignoring log files older than {1} days.", filePath, executionParameters.IgnoreFilesOlderThanDays);

            // Set before the thread starts, so a very fast run's Finished is never overwritten.
            progress.State = DiagnosticsState.Running;
            currentThread = new System.Threading.Thread(StartDiagnostics);
            currentThread.Start();

            timer = new System.Timers.Timer(timerInterval);
            timer.AutoReset = true;
            timer.Elapsed += TimerElapsed;
            timer.Enabled = true;
         }
         catch (Exception e)
         {
            if (progress.State != DiagnosticsState.Timeout)
            {
               progress.State = DiagnosticsState.Error;
            }

            log.Error(e);
         }
      }

      private void StartDiagnostics()
      {
         try
         {
            proxy.RunDiagnostics(EnginePath, filePath, progress, executionParameters);
            progress.State = DiagnosticsState.Finished;
         }
         catch (System.Threading.ThreadAbortException)
         {
            // Only CancelDiagnostics aborts this thread, and it has already set the final state.
            log.Debug("StartDiagnostics: Thread was aborted");
         }
         catch (Exception e)
         {
            // Keeps a Timeout set by the watchdog instead of replacing it with Error when the run
            // fails afterwards.
            if (progress.State != DiagnosticsState.Timeout)
            {
               progress.State = DiagnosticsState.Error;
            }

            log.Error(e);
         }
      }

      private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
      {
         try
         {
            if (progress.TotalTaskCount > 0)
            {
               if (progress.State == DiagnosticsState.Running)
               {
                  // Example: a last update at 10:00:00 and a tick at 10:25:01 give 1,501,000 ms,
                  // which is above the 1,500,000 default, so the run is cancelled as Timeout.
                  if ((DateTime.Now - progress.LastUpdateDate).TotalMilliseconds > timeoutIntervalMs)
                  {
                     CancelDiagnostics(DiagnosticsState.Timeout);
                  }
               }
               else
               {
                  timer.Enabled = false;
               }
            }
         }
         catch (Exception e1)
         {
            log.Error(e1);
         }
      }

      public void CancelDiagnostics(DiagnosticsState reason)
      {
         // Nothing happens unless the run is Running. The worker is aborted before the domain is
         // unloaded, and the partial zip is deleted last.
         if (progress.State == DiagnosticsState.Running)
         {
            currentThread?.Abort("CancelDiagnostics is called");
            if (timer != null && timer.Enabled)
            {
               timer.Enabled = false;
            }

            progress.State = reason;
            Dispose(true);
            Cleanup();
         }
      }

      public ProgressInfo GetProgress()
      {
         // Returns the live shared object, so repeated calls see the current counts and state.
         return progress;
      }

      public string GetDiagnosticsResult()
      {
         return filePath;
      }

      public void Cleanup()
      {
         try
         {
            if (File.Exists(filePath))
            {
               File.Delete(filePath);
            }
         }
         catch (Exception e)
         {
            log.Error(e);
         }
      }

      public List<DataCollectionOption> GetDataCollectionOptions()
      {
         try
         {
            // Errors are logged and surface as null rather than as an exception.
            return proxy.GetDataCollectionOptions(EnginePath);
         }
         catch (Exception e)
         {
            log.Error(e);
         }

         return null;
      }

      private void Dispose(bool disposing)
      {
         // domain is cleared after unloading, so a second call does nothing; the lock makes a
         // caller's Dispose wait for the watchdog's unload after a timeout.
         lock (disposeLock)
         {
            if (disposing && domain != null)
            {
               // The watchdog stops itself only after a task total was reported.
               timer?.Dispose();
               resolver?.UnregisterResolver();
               AppDomain.Unload(domain);
               domain = null;
            }
         }
      }

      private readonly object disposeLock = new object();

      private static string CreateRandomFilePath()
      {
         return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");
      }
   }
}
