/*
 * Plain enum of drive kinds, from UNKNOWN (0) to RAM_DISK (6).
 */
namespace Lannoto.Contracts.Data.Hardware
{
    public enum DriveType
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
