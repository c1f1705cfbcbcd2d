/*
 * Maps the state of the Windows Update client to a threshold status and a status message through a
 * fixed lookup table. GetWucStatus decides one case directly, clamps the install-attempt count
 * into 0..2, then looks for the table row whose five inputs all match, falling back to NORMAL with
 * the Functional message. The table is built once by the static constructor and only read
 * afterwards. A message-only exception type for scan failures sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// Adds nothing to Exception beyond a constructor that forwards the message.
    /// </summary>
    internal class WuaScanException : Exception
    {
        /// <param name="message"></param>
        public WuaScanException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Each public constant is a message GetWucStatus can return, from a table row or from one of
    /// its two fixed branches.
    /// </summary>
    internal class WucStatusLookupTable
    {
        /// <summary>
        /// Last install attempt failed, scheduled for automatic update
        /// </summary>
        public const string WucLastAttemptFailedScheduled = @"Last install attempt failed, scheduled for automatic update";

        /// <summary>
        /// apply on both
        /// </summary>
        public const string WucScheduledForUpdate = @"Scheduled for automatic update";

        /// <summary>
        /// Apply on both
        /// </summary>
        public const string WucUpdateFailed = @"Update failed";

        /// <summary>
        /// if Update is required but no upcoming windows found
        /// </summary>
        public const string WucUpdateRequiredNoWindow = @"Update is required but no upcoming installation windows found";

        /// <summary>
        /// Apply on both
        /// </summary>
        public const string WucFunctional = @"Functional";
        /// <summary>
        /// Returned as the message only by the early FAILED branch of GetWucStatus, where no table
        /// row is consulted.
        /// </summary>
        public const string WucEmpty = "";

        /// <summary>
        /// wuastatus.inf stores a state table, find state by querying column "WUCState"
        /// </summary>
        private class WucStatusLookupTableRow
        {
            /// <summary>
            /// The five leading properties form the match key; WucStatus and WucStatusMessage are
            /// the result. Setters are private, so a row cannot change after construction.
            /// </summary>
            public bool HasWuaError { get; private set; }
            public bool HasUpcomingInstallWindow { get; private set; }
            public bool CompletedInstallWindow { get; private set; }
            public bool HasApplicablePatchPrerequisite { get; private set; }
            public int PpInstallAttempts { get; private set; }
            public PatchMonitorV2.BooleanThresholdStatus WucStatus { get; private set; }
            public string WucStatusMessage { get; private set; }
            
            public WucStatusLookupTableRow(bool hasWuaError, bool hasUpcomingInstallWindow, bool completedInstallWindow, bool hasApplicablePatchPrerequisite, int ppInstallAttempts, PatchMonitorV2.BooleanThresholdStatus wucStatus, string wucStatusMessage)
            {
                this.HasWuaError = hasWuaError;
                this.HasUpcomingInstallWindow = hasUpcomingInstallWindow;
                this.CompletedInstallWindow = completedInstallWindow;
                this.HasApplicablePatchPrerequisite = hasApplicablePatchPrerequisite;
                this.PpInstallAttempts = ppInstallAttempts;
                this.WucStatus = wucStatus;
                this.WucStatusMessage = wucStatusMessage;
            }
        }

        /// <summary>
        /// Holds 24 rows: every combination of the three leading booleans with attempts 0, 1 and 2,
        /// all with hasApplicablePatchPrerequisite true.
        /// </summary>
        private static readonly List<WucStatusLookupTableRow> _table;

        /// <summary>
        /// The list must exist before InitTable runs, because InitTable adds to it; reversing these
        /// two steps would throw a NullReferenceException while the type initializes.
        /// </summary>
        static WucStatusLookupTable()
        {
            _table = new List<WucStatusLookupTableRow>();
            InitTable();
        }

        /// <summary>
        /// Both outputs are assigned on every path. Since every row has the prerequisite set, a
        /// call with the prerequisite false and no WUA error finds no row and ends in the fallback.
        /// </summary>
        public static void GetWucStatus(bool hasWuaError, bool hasUpcomingInstallWindow, bool completedInstallWindow, bool hasApplicablePatchPrerequisite, int ppInstallAttempts, out PatchMonitorV2.BooleanThresholdStatus wucStatus, out string wucStatusMessage)
        {
            // A WUA error with no applicable prerequisite could not reach a row, since none has
            // the prerequisite false, so it is decided here as FAILED with WucEmpty.
            if(false == hasApplicablePatchPrerequisite && true == hasWuaError)
            {
                wucStatus = PatchMonitorV2.BooleanThresholdStatus.FAILED;
                wucStatusMessage = WucEmpty;
                return;
            }

            // Clamps the attempt count to the 0..2 range the table covers, so 5 becomes 2 and -3
            // becomes 0; any count of two or more is treated the same as 2.
            ppInstallAttempts = Math.Min(2, ppInstallAttempts);
            ppInstallAttempts = Math.Max(0,ppInstallAttempts);
            // Rows are unique on the key, so FirstOrDefault finds at most one match and table
            // order does not change the result. Example: error, upcoming window, completed window
            // and prerequisite all true, attempts 7 clamped to 2, selects the last row: FAILED
            // with WucUpdateFailed.
            var matchingRow = _table.FirstOrDefault(row => 
                row.HasWuaError.Equals(hasWuaError) &&
                row.HasUpcomingInstallWindow.Equals(hasUpcomingInstallWindow) &&
                row.CompletedInstallWindow.Equals(completedInstallWindow) &&
                row.HasApplicablePatchPrerequisite.Equals(hasApplicablePatchPrerequisite) &&
                row.PpInstallAttempts.Equals(ppInstallAttempts));

            if(null != matchingRow)
            {
                wucStatus = matchingRow.WucStatus;
                wucStatusMessage = matchingRow.WucStatusMessage;
                return;
            }

            // Given the clamp and the full table, reached only when the prerequisite flag is false
            // and hasWuaError is false.
            wucStatus = PatchMonitorV2.BooleanThresholdStatus.NORMAL;
            wucStatusMessage = WucFunctional;
        }

        /// <summary>
        /// Patterns in the rows: attempts 2 always gives WucUpdateFailed; a WUA error turns NORMAL
        /// into WARNING for attempts 0 and 1 and into FAILED for attempts 2; with no upcoming
        /// window the message is WucUpdateRequiredNoWindow, otherwise WucScheduledForUpdate, except
        /// that a completed window with one attempt gives WucLastAttemptFailedScheduled.
        /// </summary>
        private static void InitTable()
        {
            // hasWuaError,hasUpcomingInstallWindow,completedInstallWindow,hasAppPrerequisites,ppInstallAttempts,wucStatus,wucStatusmessage 
            _table.Add(new WucStatusLookupTableRow(false, false, false, true, 0, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(false, false, false, true, 1, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(false, false, false, true, 2, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(false, false, true, true, 0, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(false, false, true, true, 1, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(false, false, true, true, 2, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(false, true, false, true, 0, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(false, true, false, true, 1, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(false, true, false, true, 2, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(false, true, true, true, 0, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(false, true, true, true, 1, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucLastAttemptFailedScheduled));
            _table.Add(new WucStatusLookupTableRow(false, true, true, true, 2, PatchMonitorV2.BooleanThresholdStatus.NORMAL, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(true, false, false, true, 0, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(true, false, false, true, 1, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(true, false, false, true, 2, PatchMonitorV2.BooleanThresholdStatus.FAILED, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(true, false, true, true, 0, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(true, false, true, true, 1, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucUpdateRequiredNoWindow));
            _table.Add(new WucStatusLookupTableRow(true, false, true, true, 2, PatchMonitorV2.BooleanThresholdStatus.FAILED, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(true, true, false, true, 0, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(true, true, false, true, 1, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(true, true, false, true, 2, PatchMonitorV2.BooleanThresholdStatus.FAILED, WucUpdateFailed));
            _table.Add(new WucStatusLookupTableRow(true, true, true, true, 0, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucScheduledForUpdate));
            _table.Add(new WucStatusLookupTableRow(true, true, true, true, 1, PatchMonitorV2.BooleanThresholdStatus.WARNING, WucLastAttemptFailedScheduled));
            _table.Add(new WucStatusLookupTableRow(true, true, true, true, 2, PatchMonitorV2.BooleanThresholdStatus.FAILED, WucUpdateFailed));
        }
    }
}
