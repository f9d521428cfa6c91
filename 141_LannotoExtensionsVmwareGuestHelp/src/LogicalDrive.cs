namespace Lannoto.Extensions.VmwareGuestHelper
{
    /// <summary>
    /// A volume of the guest as the shadow copy request reads it, written from its caller.
    /// </summary>
    public class LogicalDrive
    {
        public string DeviceId { get; set; }
        public string VolumeName { get; set; }
        public GuestDriveType DriveTypeId { get; set; }
    }
}
