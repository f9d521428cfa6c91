/*
 * Holds the settings of a restore request and checks that the fields its restore type needs are
 * present and valid; any restore type other than VirtualMachine or VHD is never valid.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    /// <summary>
    /// BackupLocation, used by the VHD check, is inherited from the base class.
    /// </summary>
    public class RestoreDetailsBrief : RestorableBaseBrief
    {
        public RestoreType RestoreType { get; set; }

        public HostDetailsBrief HostDetails { get; set; }

        public VirtualMachineSettingsBrief VirtualMachineSettings { get; set; }

        public RestoreDrivesBrief RestoreDrives { get; set; }

        public bool IsValid()
        {
            switch (RestoreType)
            {
                case RestoreType.VirtualMachine:
                    // A virtual machine restore needs both host details and VM settings, and the
                    // null checks come first so that IsValid is never called on null.
                    return VirtualMachineSettings != null
                        && HostDetails != null
                        && HostDetails.IsValid()
                        && VirtualMachineSettings.IsValid();

                case RestoreType.VHD:
                    // For VHD, a Server location is enough; otherwise drives must be valid.
                    // BackupLocation must be supplied.
                    return BackupLocation != null
                        && (BackupLocation.LocationType == LocationType.Server
                            || (RestoreDrives != null && RestoreDrives.IsValid()));

                default:
                    return false;
            }
        }
    }
}
