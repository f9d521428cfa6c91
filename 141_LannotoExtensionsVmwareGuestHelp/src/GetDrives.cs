using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lannoto.Extensions.VmwareGuestHelper
{
    /// <summary>
    /// Lists the guest's volumes for the shadow copy request, written from its caller; the drive
    /// type numbers are the Win32 ones that GuestDriveType follows.
    /// </summary>
    internal static class GetDrives
    {
        public static List<LogicalDrive> GetVolumes() =>
            DriveInfo.GetDrives().Select(d => new LogicalDrive
            {
                DeviceId = d.Name,
                VolumeName = d.Name,
                DriveTypeId = d.DriveType == DriveType.Fixed ? GuestDriveType.LOCAL_DISK
                    : d.DriveType == DriveType.Removable ? GuestDriveType.REMOVABLE_DISK
                    : d.DriveType == DriveType.Network ? GuestDriveType.NETWORK_DRIVE
                    : d.DriveType == DriveType.CDRom ? GuestDriveType.CD_ROM
                    : d.DriveType == DriveType.Ram ? GuestDriveType.RAM_DISK
                    : d.DriveType == DriveType.NoRootDirectory ? GuestDriveType.NO_ROOT
                    : GuestDriveType.UNKNOWN,
            }).ToList();
    }
}
