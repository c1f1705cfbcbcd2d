/*
 * Progress record shared by the host and the diagnostics domain. As a MarshalByRefObject it
 * crosses by reference, so engine updates reach the host's watchdog directly.
 */
using System;

namespace CYMEVIA.Diagnostics.Contract
{
   [Serializable]
   public class ProgressInfo : MarshalByRefObject
   {
      public ProgressInfo()
      {
         // The stall clock starts when the object is constructed, not when the run starts.
         LastUpdateDate = DateTime.Now;
         State = DiagnosticsState.NotStarted;
      }

      public DateTime LastUpdateDate { get; set; }

      public int CompletedTaskCount { get; set; }

      public int TotalTaskCount { get; set; }

      public DiagnosticsState State { get; set; }
      public override object InitializeLifetimeService()
      {
         System.Runtime.Remoting.Lifetime.ILease lease =
            (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
         // The lease starts at 120 minutes, and each call renews it to at least 10 seconds
         // remaining.
         if (lease != null && lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
         {
            lease.InitialLeaseTime = TimeSpan.FromMinutes(120);
            lease.SponsorshipTimeout = TimeSpan.FromMinutes(5);
            lease.RenewOnCallTime = TimeSpan.FromSeconds(10);
         }

         return lease;
      }
   }
}
