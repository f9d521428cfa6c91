/*
 * Converts retention policies between RetentionPolicy and RetentionPolicyBrief. The forward Map
 * adds display text: a label derived from RetentionDays, that label split into duration and unit,
 * and a location-type label taken from UI string resources. The reverse Map copies only the core
 * policy fields, so a brief's label, duration, extension, IsImmutable and backup location fields
 * are not carried back.
 */
namespace Lannoto.Services.Agent.Worker.Mappers
{
    using System.Linq;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Dto;
    using Lannoto.Services.Agent.Worker.Helpers;

    public static class RetentionMapper
    {
        /// <summary>
        /// Throws on a null policy. FormatRetentionLabel is called three times on the same
        /// RetentionDays, once for each derived string.
        /// </summary>
        public static RetentionPolicyBrief Map(RetentionPolicy retentionPolicy)
        {
            var retentionPolicyBrief = new RetentionPolicyBrief();

            retentionPolicyBrief.Id = retentionPolicy.Id;
            retentionPolicyBrief.IsPrimary = retentionPolicy.IsPrimary;
            retentionPolicyBrief.RetentionDays = retentionPolicy.RetentionDays;
            retentionPolicyBrief.RetentionLabel = retentionPolicy.RetentionDays.FormatRetentionLabel();
            // The label is expected to read "<number> <unit>". Duration takes the text before the
            // first space and Extension the text after it (none for a label with no space).
            retentionPolicyBrief.RetentionDuration = retentionPolicy.RetentionDays.FormatRetentionLabel().Split(' ')[0];
            // Split always returns at least one element, so index 0 cannot be out of range, and
            // ElementAtOrDefault gives null instead of throwing when there is no second part.
            retentionPolicyBrief.RetentionExtension = retentionPolicy.RetentionDays.FormatRetentionLabel().Split(' ').ElementAtOrDefault(1);
            // The archival policy enum is sent as its integer value, and the reverse Map casts it
            // back.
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
        /// Only Azure, Wasabi and AmazonS3 get a label, each read from the UI string resources;
        /// every other location type gets an empty string.
        /// </summary>
        public static string MappedLocationLabel(Contracts.Data.OffsiteBackupLocation.SubBackupLocationType subBackupLocationType)
        {
            switch(subBackupLocationType)
            {
                case Contracts.Data.OffsiteBackupLocation.SubBackupLocationType.Azure:
                    return Resources.Strings.UiStrings.Backup_Location_Azure;
                case Contracts.Data.OffsiteBackupLocation.SubBackupLocationType.Wasabi:
                    return Resources.Strings.UiStrings.Backup_Location_Wasabi;
                case Contracts.Data.OffsiteBackupLocation.SubBackupLocationType.AmazonS3:
                    return Resources.Strings.UiStrings.Backup_Location_AWS;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The integer GfsArchivalPolicy is cast without a range check, so a value with no matching
        /// member becomes an undefined enum value instead of raising an error. Fields not listed
        /// here keep RetentionPolicy's defaults.
        /// </summary>
        public static RetentionPolicy Map(RetentionPolicyBrief retentionPolicyBrief)
        {
            var retentionPolicy = new RetentionPolicy
            {
                Id = retentionPolicyBrief.Id,
                IsPrimary = retentionPolicyBrief.IsPrimary,
                RetentionDays = retentionPolicyBrief.RetentionDays,
                GfsArchivalPolicy = (Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy)retentionPolicyBrief.GfsArchivalPolicy,
                GfsArchiveWeekly = retentionPolicyBrief.GfsArchiveWeekly,
                GfsArchiveMonthly = retentionPolicyBrief.GfsArchiveMonthly,
                GfsArchiveYearly = retentionPolicyBrief.GfsArchiveYearly,
                CanDelete = retentionPolicyBrief.CanDelete,
                IsDefault = retentionPolicyBrief.IsDefault
            };

            return retentionPolicy;
        }
    }
}
