using Lannoto.Contracts.Data.EventHandling;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Scheduler
{
    /// <summary>
    /// Runs maintenance work on its trigger; the manual methods report through their bool result
    /// whether the work started.
    /// </summary>
    public interface IMaintenanceScheduler
    {
        void Start();

        void Stop();

        MaintenanceEventTrigger MaintenanceTrigger { get; set; }

        /// <summary>
        /// Triggers the Free Space Wizard job manually
        /// </summary>
        bool StartManualFreeSpaceWizard(Job job);

        /// <summary>
        /// Triggers the RDF Shrink process manually
        /// </summary>
        bool StartManualRdfShrink(Job job);

        /// <summary>
        /// Cleans up retention for one backup location.
        /// </summary>
        void StartRetentionCleanup(BackupLocation backupLocation);
    }
}
