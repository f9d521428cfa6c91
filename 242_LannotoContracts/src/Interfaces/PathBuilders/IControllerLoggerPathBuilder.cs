using System;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.PathBuilders
{
    /// <summary>
    /// Builds the path of the per-job controller log.
    /// </summary>
    public interface IControllerLoggerPathBuilder
    {
        /// <summary>
        /// Returns path for the controller logger file for a given job.
        /// Controller logging database always resides in the temporary backup data folder that is used during backups.
        /// Ignores invalid new line characters if found in the job name or operation result override.
        /// </summary>
        /// <param name="job">Job to use to build the path to the controller's logger.</param>
        /// <param name="timestamp">Operation timestamp used for logging folder creation. Same as the backup timestamp.</param>
        /// <param name="operationResultOverride">
        /// Optional string that can be supplied to override the BackupResult job property.
        /// This is useful when the operation process is different depending on the job type.
        /// For example for an upgrade operation on a VSA job use 'UPGRADED'.
        /// </param>
        string GetControllerLoggerFilePath(Job job, DateTime timestamp, string operationResultOverride = null);
    }
}
