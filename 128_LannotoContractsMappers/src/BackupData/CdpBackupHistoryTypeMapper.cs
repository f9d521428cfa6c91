/*
 * Maps a store-side CDP backup type, together with what triggered it, onto the history category
 * recorded for that backup; any type or trigger outside the handled cases throws
 * NotSupportedException.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using ServerType = Lannoto.Store.Contracts.CdpBackupType;

namespace Lannoto.Contracts.Mappers.BackupData
{
    public static class CdpBackupHistoryTypeMapper
    {
        public static Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType ToCdpBackupHistoryType(
            this ServerType backupType, CdpBackupTriggerType trigger)
        {
            switch (backupType)
            {
                case ServerType.Interim:
                    return Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType.CdpInterim;
                case ServerType.Milestone:
                    // Only milestones depend on the trigger: a Cdp trigger stays a CdpMilestone,
                    // while Scheduled and Manual triggers are recorded under those categories
                    // instead.
                    switch (trigger)
                    {
                        case CdpBackupTriggerType.Cdp:
                            return CdpBackupHistoryType.CdpMilestone;
                        case CdpBackupTriggerType.Scheduled:
                            return CdpBackupHistoryType.Scheduled;
                        case CdpBackupTriggerType.Manual:
                            return CdpBackupHistoryType.Manual;
                        default:
                            throw new NotSupportedException("trigger: " + trigger);
                    }
                // One-time backups are filed as Manual whatever the trigger, so they share a
                // category with manually triggered milestones.
                case ServerType.OneTime:
                    return Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType.Manual;
                default:
                    throw new NotSupportedException("backupType: " + backupType);
            }
        }
    }
}
