/*
 * Lists the drive kinds a logical drive can report in the guest.
 */
namespace Lannoto.Extensions.VmwareGuestHelper
{
    public enum GuestDriveType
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
