/*
 * Builds ResetFlagBrief objects for the UI from a ResetFlag. The location label depends on the
 * location type, and the reset reason is a formatted text from Utilities. Local, network and
 * server locations are passed through Utilities.FormatBackupLocationDescription on a temporary
 * location object. S3 and Azure labels come straight from ServerLocationUserName, and any other
 * type leaves the label unset. The two-argument overload also sends the numeric reason. When the
 * flag has no reason, it works one out from the backup settings and writes it onto the ResetFlag
 * that was passed in.
 */
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ResetFlagMapper
    {
        /// <summary>
        /// This overload fills only the reason text, so ResetRequiredReason keeps the DTO's
        /// default.
        /// </summary>
        public static ResetFlagBrief Map(ResetFlag resetFlag)
        {
            ResetFlagBrief brief = new ResetFlagBrief();

            brief.IsPrimaryLocation = resetFlag.IsPrimaryLocation;

            if(resetFlag.LocationType == LocationType.Local)
            {
                LocalBackupLocation localBackupLocation = new LocalBackupLocation
                {
                    DeviceId = resetFlag.LocalLocationVolumeSerialNumber,
                    Directory = resetFlag.LocalLocationDirectory
                };

                brief.LocationLabel = Utilities.FormatBackupLocationDescription(localBackupLocation);
            }

            if(resetFlag.LocationType == LocationType.StandardNetwork)
            {
                NetworkBackupLocation networkBackupLocation = new NetworkBackupLocation
                {
                    UncPath = resetFlag.NetworkLocationUncPath
                };

                brief.LocationLabel = Utilities.FormatBackupLocationDescription(networkBackupLocation);
            }

            if(resetFlag.LocationType == LocationType.Server)
            {
                // The temporary server location carries only the username; the credential's id and
                // password are null. It exists only to feed the formatter and the label suffix.
                ServerBackupLocation serverBackupLocation = new ServerBackupLocation
                {
                    ServerAddress = resetFlag.ServerLocationAddress,
                    Credential = new UserAccountCredential(null, resetFlag.ServerLocationUserName, null)
                };

                string serverBackupLocationDescription = Utilities.FormatBackupLocationDescription(serverBackupLocation);

                // The username goes in parentheses after the formatted description: a description
                // D and username "admin" give "D (admin)".
                brief.LocationLabel = serverBackupLocationDescription + string.Format(" ({0})", serverBackupLocation.Credential.Username);
            }
            if (resetFlag.LocationType == LocationType.AmazonS3)
            {
                // For S3 the label is the raw ServerLocationUserName, with nothing added.
                brief.LocationLabel = resetFlag.ServerLocationUserName;
            }
            if (resetFlag.LocationType == LocationType.AzureBlobStorage)
            {
                // For Azure the label is the username followed by "|Azure", the same form
                // ResetParametersMapper uses for Azure descriptions.
                brief.LocationLabel = resetFlag.ServerLocationUserName + "|Azure";
            }
            // The reason text also depends on whether this is the primary location.
            brief.ResetReason = Utilities.FormatResetRequiredReason(resetFlag.ResetRequiredReason, resetFlag.IsPrimaryLocation);
            
            return brief;
        }

        /// <summary>
        /// backupSettingBrief is read only when the flag's reason is NoReason. A null settings
        /// brief throws only in that case.
        /// </summary>
        public static ResetFlagBrief Map(ResetFlag resetFlag, BackupSettingsBrief backupSettingBrief)
        {
            ResetFlagBrief brief = new ResetFlagBrief();

            brief.IsPrimaryLocation = resetFlag.IsPrimaryLocation;
            // The numeric reason is set early so the early return below sends it. It is set again
            // at the end once a reason may have been derived.
            brief.ResetRequiredReason = (int)resetFlag.ResetRequiredReason;

            if (resetFlag.LocationType == LocationType.Local)
            {
                LocalBackupLocation localBackupLocation = new LocalBackupLocation
                {
                    DeviceId = resetFlag.LocalLocationVolumeSerialNumber,
                    Directory = resetFlag.LocalLocationDirectory
                };

                brief.LocationLabel = Utilities.FormatBackupLocationDescription(localBackupLocation);
            }

            if (resetFlag.LocationType == LocationType.StandardNetwork)
            {
                NetworkBackupLocation networkBackupLocation = new NetworkBackupLocation
                {
                    UncPath = resetFlag.NetworkLocationUncPath,
                };

                brief.LocationLabel = Utilities.FormatBackupLocationDescription(networkBackupLocation);
            }

            if (resetFlag.LocationType == LocationType.Server)
            {
                ServerBackupLocation serverBackupLocation = new ServerBackupLocation
                {
                    ServerAddress = resetFlag.ServerLocationAddress,
                    Credential = new UserAccountCredential(null, resetFlag.ServerLocationUserName, null)
                };

                string serverBackupLocationDescription = Utilities.FormatBackupLocationDescription(serverBackupLocation);

                brief.LocationLabel = serverBackupLocationDescription + string.Format(" ({0})", serverBackupLocation.Credential.Username);
            }
            if (resetFlag.LocationType == LocationType.AmazonS3)
            {
                brief.LocationLabel = resetFlag.ServerLocationUserName;
            }
            if (resetFlag.LocationType == LocationType.AzureBlobStorage)
            {
                brief.LocationLabel = resetFlag.ServerLocationUserName + "|Azure";
            }

            // A reason already stored on the flag wins, and the settings are not consulted.
            if (resetFlag.ResetRequiredReason != ResetBackupReason.NoReason)
            {
                brief.ResetReason = Utilities.FormatResetRequiredReason(resetFlag.ResetRequiredReason, resetFlag.IsPrimaryLocation);
                return brief;
            }

            // This step changes the caller's ResetFlag, not just the brief.
            if (backupSettingBrief.InitialDedupEnabled != backupSettingBrief.DedupEnabled)
            {
                resetFlag.ResetRequiredReason = ResetBackupReason.Dedup;
            }

            // The encryption check comes after the dedup check, so when both changed,
            // ChangedEncryptionKey overwrites Dedup. If neither changed, the reason stays NoReason
            // and is formatted that way.
            if (backupSettingBrief.InitialUseEncryption != backupSettingBrief.UseEncryption)
            {
                resetFlag.ResetRequiredReason = ResetBackupReason.ChangedEncryptionKey;
            }

            brief.ResetReason = Utilities.FormatResetRequiredReason(resetFlag.ResetRequiredReason, resetFlag.IsPrimaryLocation);
            // Without this second assignment the brief would still hold the NoReason value taken
            // at the start.
            brief.ResetRequiredReason = (int)resetFlag.ResetRequiredReason;
           
            return brief;
        }
    }
}
