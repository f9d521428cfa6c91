/*
 * Turns a ResetFlag into a ResetFlagBrief holding a display label for the flagged backup location
 * and a formatted reset reason. For the location, it rebuilds a temporary local, network or server
 * backup location from the flag's flattened fields. That object is handed to
 * Utilities.FormatBackupLocationDescription to produce the label.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

namespace Lannoto.UI.Service.Mappers
{
    public static class ResetFlagMapper
    {
        public static ResetFlagBrief Map(ResetFlag resetFlag)
        {
            var resetFlagBrief = new ResetFlagBrief();

            // At most one of the three checks can match. Any other LocationType leaves
            // LocationLabel unset, while ResetReason is filled in every case.
            if (resetFlag.LocationType == LocationType.Local)
            {
                var backupLocation = new LocalBackupLocation
                {
                    DeviceId = resetFlag.LocalLocationVolumeSerialNumber,
                    Directory = resetFlag.LocalLocationDirectory
                };
                resetFlagBrief.LocationLabel = Utilities.FormatBackupLocationDescription(backupLocation);
            }
            if (resetFlag.LocationType == LocationType.Network)
            {
                var backupLocation = new NetworkBackupLocation
                {
                    UncPath = resetFlag.NetworkLocationUncPath
                };
                resetFlagBrief.LocationLabel = Utilities.FormatBackupLocationDescription(backupLocation);
            }
            if (resetFlag.LocationType == LocationType.Server)
            {
                // Only the user name is supplied to the credential; its other two constructor
                // arguments are passed as null.
                var backupLocation = new ServerBackupLocation
                {
                    ServerAddress = resetFlag.ServerLocationAddress,
                    Credential = new UserAccountCredential(null, resetFlag.ServerLocationUserName, null)
                };
                resetFlagBrief.LocationLabel = Utilities.FormatBackupLocationDescription(backupLocation);
            }

            resetFlagBrief.ResetReason = Utilities.FormatResetRequiredReason(resetFlag.ResetRequiredReason);

            return resetFlagBrief;
        }
    }
}
