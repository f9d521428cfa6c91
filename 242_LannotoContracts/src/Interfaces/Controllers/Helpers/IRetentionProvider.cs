using Lannoto.Contracts.Data.Controllers.Retention;
using System;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    /// <summary>
    /// Provides retention processing functionality
    /// </summary>
    public interface IRetentionProvider
    {

        /// <summary>
        /// Performs retention for keepUntil - expects that retention has been configured and that the target directory (or repository) and retention days have been set (occurs implicitly if SetJob has been called beforehand).
        /// </summary>
        /// <param name="numberOfDays">The number of days in the past which to keep backups for. This should be a whole number ideally (e.g. one day to be kept would be '1').</param>
        /// <returns>True for a successful operation, else false</returns>
        RetentionResults PerformRetention(int numberOfDays);

        /// <summary>
        /// Performs retention up until given cut off date
        /// </summary>
        /// <param name="retentionCutOffDate">The cutoff for which operation is to be allowed/considered valid. Should NOT include times</param>
        /// <param name="allowFullDelete">Flag that forces to perform operation till user defined cutoff even if new backup may not have been found (Use with caution!)</param>
        /// <returns>True for a successful operation, else false</returns>
        RetentionResults PerformRetention(DateTime retentionCutOffDate, bool allowFullDelete = false);

    }
}
