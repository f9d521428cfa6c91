using System;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using ServerType = Lannoto.Store.Contracts.CdpBackupType;

namespace Lannoto.Contracts.Mappers.BackupData
{
    public static class CdpBackupHistoryTypeMapper
    {
        /// <summary>
        /// Only cloud backups depend on the trigger; local and remote map to a single history type
        /// each.
        /// </summary>
        public static Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType ToCdpBackupHistoryType(
            this ServerType backupType, CdpBackupTriggerType trigger)
        {
            switch (backupType)
            {
                case ServerType.Local:
                    return Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType.LocalCdpApi;
                case ServerType.Cloud:
                    switch (trigger)
                    {
                        case CdpBackupTriggerType.BackupAfterVerify:
                            return CdpBackupHistoryType.CloudBackupAfterVerify;
                        case CdpBackupTriggerType.Scheduled:
                            return CdpBackupHistoryType.CloudScheduled;
                        case CdpBackupTriggerType.Manual:
                            return CdpBackupHistoryType.CloudManual;
                        default:
                            // Cloud backups whose trigger has no history type throw rather than
                            // fall back to a default.
                            throw new NotSupportedException("trigger: " + trigger);
                    }
                case ServerType.Remote:
                    return Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType.RemoteCdpApi;
                default:
                    throw new NotSupportedException("backupType: " + backupType);
            }
        }
    }
}
