/*
 * Translates retention configuration between the stored policy and settings types and the runtime
 * retention settings. New policies start with old backups deleted and with archive counts taken
 * from shared constants. One switch turns the GFS archival choice into an archive type. The
 * primary conversion uses that switch, while the secondary conversion fixes the archive type to
 * none. Both conversions use the same constant CDP duration and differ in which day count they
 * read.
 */
using System;
using Lannoto.Contracts.Data.Config;
using Lannoto.Constants;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Mappers.Retention
{
    using VirtualMachineBackupSettings = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings;

    public static class RetentionPolicyMapper
    {
        /// <summary>
        /// Each call makes a fresh GUID id, so two policies built with the same days are still
        /// distinct. CanDelete follows the day count: 0 days gives a policy that cannot be deleted,
        /// and 30 days gives one that can.
        /// </summary>
        public static RetentionPolicy MapNewPolicy(int days, bool isPrimary, bool isDefault = false)
        {
            return new RetentionPolicy
            {
                Id = Guid.NewGuid().ToString(),
                GfsArchivalPolicy = GfsArchivalPolicy.DeleteOldBackups,
                GfsArchiveWeekly = Lannoto.Constants.Retention.RetentionPolicies.ArchiveWeekly,
                GfsArchiveMonthly = Lannoto.Constants.Retention.RetentionPolicies.ArchiveMonthly,
                GfsArchiveYearly = Lannoto.Constants.Retention.RetentionPolicies.ArchiveYearly,
                CanDelete = days != 0,
                IsDefault = isDefault,
                IsPrimary = isPrimary,
                RetentionDays = days
            };
        }

        public static ArchiveType ToArchiveType(this GfsArchivalPolicy policy)
        {
            // Only the two listed policies have a mapping. Any other value, such as an undefined
            // integer cast to the enum, throws ArgumentOutOfRangeException carrying that value.
            switch (policy)
            {
                case GfsArchivalPolicy.DeleteOldBackups:
                    return ArchiveType.None;
                case GfsArchivalPolicy.ArchiveOldBackups:
                    return ArchiveType.WeeklyMonthlyYearlyLastBackup;
                default:
                    throw new ArgumentOutOfRangeException(nameof(policy), policy, null);
            }
        }

        /// <summary>
        /// Days come from RetentionDays, and the archive type follows the configured GFS policy. An
        /// unmapped policy therefore makes this call throw through ToArchiveType.
        /// </summary>
        public static RetentionSettings ToPrimaryRetentionSettings(this VirtualMachineBackupSettings vmBackupSettings)
        {
            return new RetentionSettings
            {
                CdpDurationToKeep = Lannoto.Constants.Retention.RetentionPolicies.CdpRentetion,
                BackupDaysToKeep = vmBackupSettings.RetentionDays,
                Archive = new Archive
                {
                    ArchiveType = vmBackupSettings.GfsArchivalPolicy.ToArchiveType(),
                    Weekly = vmBackupSettings.GfsArchiveWeekly,
                    Monthly = vmBackupSettings.GfsArchiveMonthly,
                    Yearly = vmBackupSettings.GfsArchiveYearly
                }
            };
        }

        /// <summary>
        /// Reads SecondaryRetentionDays and sets ArchiveType to None whatever GfsArchivalPolicy
        /// holds, while still copying the weekly, monthly and yearly counts. ToArchiveType is not
        /// called, so no policy value can make this throw.
        /// </summary>
        public static RetentionSettings ToSecondaryRetentionSettings(this VirtualMachineBackupSettings vmBackupSettings)
        {
            return new RetentionSettings
            {
                CdpDurationToKeep = Lannoto.Constants.Retention.RetentionPolicies.CdpRentetion,
                BackupDaysToKeep = vmBackupSettings.SecondaryRetentionDays,
                Archive = new Archive
                {
                    ArchiveType = ArchiveType.None,
                    Weekly = vmBackupSettings.GfsArchiveWeekly,
                    Monthly = vmBackupSettings.GfsArchiveMonthly,
                    Yearly = vmBackupSettings.GfsArchiveYearly
                }
            };
        }
    }
}
