/*
 * Drive kinds with values 0 to 6, the same numbers Win32 GetDriveType returns.
 */
namespace Lannoto.Vmb.SharedContracts.Data.Hardware
{
    public enum DriveType
    {
        UNKNOWN = 0,
        NO_ROOT = 1,
        REMOVABLE_DISK = 2,
        LOCAL_DISK = 3,
        NETWORK_DRIVE = 4,
        CD_ROM = 5,
        RAM_DISK = 6
    }
}
