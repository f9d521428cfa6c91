using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Interface for retention cleanup manager used with the Stale Entity Inline Retention
    /// </summary>
    public interface IInlineRetention
    {
        /// <summary>
        /// Remove the inline retention backups for the entity and perform block cleanup.
        /// </summary>
        /// <param name="keepVersionList">List of retention versions we want to keep. Will be used for block cleanup.</param>
        /// <param name="entity">Entity identifier</param>
        /// <param name="clearLastSuccessulBackupInfo">Whether to replace the last successful backup info</param>
        /// <param name="lastSuccessfulBackupVersion">Version to be used as the new last successful backup version if clearLastSuccessulBackupInfo is true</param>
        /// <param name="currentBackupVersion">Current backup version</param>
        /// <param name="cancellationToken">Cancellation token</param>
        void RemoveBackupVersionsForEntity(
            IList<DateTime> keepVersionList,
            EntityIdentifier entity,
            bool clearLastSuccessulBackupInfo,
            DateTime lastSuccessfulBackupVersion,
            DateTime currentBackupVersion,
            CancellationToken cancellationToken);
    }
}
