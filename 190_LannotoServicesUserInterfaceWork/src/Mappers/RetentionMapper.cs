/*
 * Converts retention policies between the configuration model and the RetentionPolicyBrief DTO
 * used by the user interface. The outbound Map adds display-only values: a formatted retention
 * label split into duration and unit parts, and a localized backup location label from
 * MappedLocationLabel. The inbound Map copies back only the editable policy fields.
 */
using Lannoto.Contracts.Data.OffsiteBackupLocation;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Config = Lannoto.Contracts.Data.Config;
using System;


namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class RetentionMapper
    {
        public static RetentionPolicyBrief Map(Config.RetentionPolicy retentionPolicy)
        {
            var retentionPolicyBrief = new RetentionPolicyBrief();
            retentionPolicyBrief.Id = retentionPolicy.Id;
            retentionPolicyBrief.IsPrimary = retentionPolicy.IsPrimary;
            retentionPolicyBrief.RetentionDays = retentionPolicy.RetentionDays;
            // The label is formatted twice, once for display and once to be split. Splitting
            // assumes at least two space-separated tokens: the first becomes the duration and the
            // second the extension, and the indexing throws if there are fewer.
            retentionPolicyBrief.RetentionLabel = Utilities.FormatRetentionLabel(retentionPolicy.RetentionDays);

            var splitLabel = Utilities.FormatRetentionLabel(retentionPolicy.RetentionDays).Split(' ');
            retentionPolicyBrief.RetentionDuration = splitLabel[0]; 
            retentionPolicyBrief.RetentionExtension = splitLabel[1];

            // The enum travels as its integer value and the inbound Map casts it back, so the
            // round trip holds as long as the enum keeps its numbering.
            retentionPolicyBrief.GfsArchivalPolicy = (int)retentionPolicy.GfsArchivalPolicy;
            retentionPolicyBrief.GfsArchiveWeekly = retentionPolicy.GfsArchiveWeekly;
            retentionPolicyBrief.GfsArchiveMonthly = retentionPolicy.GfsArchiveMonthly;
            retentionPolicyBrief.GfsArchiveYearly = retentionPolicy.GfsArchiveYearly;
            retentionPolicyBrief.CanDelete = retentionPolicy.CanDelete;
            retentionPolicyBrief.IsDefault = retentionPolicy.IsDefault;
            retentionPolicyBrief.IsImmutable = retentionPolicy.IsImmutable;

            retentionPolicyBrief.BackupLocationVolumeName = retentionPolicy.BackupLocationVolumeName;
            retentionPolicyBrief.BackupLocationTypeLabel = MappedLocationLabel(retentionPolicy.BackupLocationType);
            retentionPolicyBrief.BackupLocationPoolId = retentionPolicy.BackupLocationPoolId;
            return retentionPolicyBrief;
        }

        /// <summary>
        /// Only Azure, Wasabi and Aws get a localized name; any other location type maps to an
        /// empty string instead of failing.
        /// </summary>
        public static string MappedLocationLabel(SubBackupLocationType subBackupLocationType)
        {
            switch (subBackupLocationType)
            {
                case SubBackupLocationType.Azure:
                    return UiStrings.Backup_Location_Azure;
                case SubBackupLocationType.Wasabi:
                    return UiStrings.Backup_Location_Wasabi;
                case SubBackupLocationType.Aws:
                    return UiStrings.Backup_Location_AWS;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The labels, IsImmutable and the backup location fields are not copied, so the returned
        /// policy leaves them at their defaults.
        /// </summary>
        public static Config.RetentionPolicy Map(RetentionPolicyBrief retentionPolicyBrief)
        {
            return new Config.RetentionPolicy
            {
                Id = retentionPolicyBrief.Id,
                IsPrimary = retentionPolicyBrief.IsPrimary,
                RetentionDays = retentionPolicyBrief.RetentionDays,
                
                GfsArchivalPolicy = (GfsArchivalPolicy)retentionPolicyBrief.GfsArchivalPolicy,
                GfsArchiveWeekly = retentionPolicyBrief.GfsArchiveWeekly,
                GfsArchiveMonthly = retentionPolicyBrief.GfsArchiveMonthly,
                GfsArchiveYearly = retentionPolicyBrief.GfsArchiveYearly,
                CanDelete = retentionPolicyBrief.CanDelete,
                IsDefault = retentionPolicyBrief.IsDefault,
            };
        }
    }
}
