/*
 * Bundles one update with its approval metric and four threshold values: missing, days not
 * actioned, unsuccessful installation and days pending installation, each nullable so any can stay
 * unset.
 */
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.WindowsUpdate;

namespace dradaria.agent.module.PatchMonitoringModule
{
    internal class UpdateInfoWithThresholdData
    {
        public UpdateInfo UpdateInfo { get; set; }

        public Metric Approval { get; set; }

        public bool? MissingThresholdData { get; set; }

        public int? DaysNotBeenActionedThresholdData { get; set; }

        public bool? UnsuccessfulIstallationThresholdData { get; set; }

        public int? DaysPendingInstallationThresholdData { get; set; }
    }
}
