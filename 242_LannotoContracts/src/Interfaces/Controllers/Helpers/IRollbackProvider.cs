using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    /// <summary>
    /// Provides basic rollback functionality
    /// </summary>
    public interface IRollbackProvider
    {
        /// <summary>
        /// Determines if any rollback is required for the current configuration.
        /// </summary>
        /// <returns></returns>
        bool IsRollbackRequired();

        /// <summary>
        /// Uses the previously set job to determine affected virtual machines and rollback any incomplete changes. If no job has been set and virtual machines/disks are selected, no rollback will occur
        /// </summary>
        /// <param name="aborted">Flag to indicate if an rollback caused by an abort event</param>
        void PerformRollback(bool aborted = false, bool postponed = false);
    }
}
