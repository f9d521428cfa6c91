/*
 * Declares one decision step. From the reset flag, the first-backup or permission state, the
 * trigger type, the operation time, the maximum gap between milestones, the current cached config,
 * the local folder cache and the replication source manager, an implementation returns a
 * CdpBackupType paired with a WorkingFolderCachedConfig for the caller to keep.
 */
using System;
using Lannoto.Providers.Controllers.Common.Data;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Controllers.Common.Contracts
{
    public interface ICdpBackupTypeProvider
    {
        (CdpBackupType Result, WorkingFolderCachedConfig UpdatedConfig) CheckMilestoneInterim(ResetFlag resetFlag, bool firstBackupOrPermissionGranted,
            CdpBackupTriggerType cdpBackupTriggerType, DateTime currentBackupOperationTime, TimeSpan maxTimeBetweenMilestones,
            WorkingFolderCachedConfig currentConfig,
            ILocalFolderCache localFolderCache,  Lannoto.Contracts.Interfaces.Replication.IVmReplicationSourceManager replicationSourceManager);
    }
}
