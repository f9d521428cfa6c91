/*
 * Holds one backup history entry as its version time in UTC, the same time in local form, and a
 * CDP backup type reduced to milestone or interim. The reduction throws for history types it does
 * not list, which also makes the BackupHistory constructor throw for them.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;

namespace Lannoto.Providers.Deduplication.Providers.Retention
{
    internal sealed class PolicyBackupHistory
    {
        public readonly DateTime UtcVersion;
        public readonly DateTime LocalVersion;
        public readonly CdpBackupType CdpBackupType;
        /// <summary>
        /// Leaves both times at DateTime.MinValue and the type at its default enum value.
        /// </summary>
        public PolicyBackupHistory()
        { }
        public PolicyBackupHistory(BackupHistory backupHistory)
        {
            UtcVersion = backupHistory.VersionTimestamp;
            // DateTime.ToLocalTime treats an Unspecified kind as UTC.
            LocalVersion = UtcVersion.ToLocalTime();

            this.CdpBackupType = GetCdpBackupType(backupHistory.CdpBackupHistoryType);
        }

        /// <summary>
        /// LastMilestone, WriteFilter and WriteFilterMilestone all become Milestone, and Interim
        /// stays Interim. Any other value throws ArgumentException.
        /// </summary>
        public static CdpBackupType GetCdpBackupType(CdpBackupHistoryType cdpBackupHistoryType)
        {
            switch (cdpBackupHistoryType)
            {
                case CdpBackupHistoryType.LastMilestone:
                case CdpBackupHistoryType.WriteFilter:
                case CdpBackupHistoryType.WriteFilterMilestone:
                    return CdpBackupType.Milestone;
                case CdpBackupHistoryType.Interim:
                    return CdpBackupType.Interim;
                default:
                    throw new ArgumentException($"{nameof(cdpBackupHistoryType)}: {cdpBackupHistoryType} is not supported");
            }
        }

        public override string ToString()
        {
            // Logs the UTC time, not LocalVersion.
            return DateHelper.LogDateTime(UtcVersion) + " " + CdpBackupType;
        }
    }
}
