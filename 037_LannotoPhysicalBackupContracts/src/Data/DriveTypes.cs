/*
 * Drive kinds, implicitly numbered 0 to 6, with UNKNOWN as zero.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum DriveTypes
    {
        UNKNOWN,
        NO_ROOT,
        REMOVABLE_DISK,
        LOCAL_DISK,
        NETWORK_DRIVE,
        CD_ROM,
        RAM_DISK
    }
}
