/*
 * Location types; FILE_SYSTEM aliases Local (one), OPENSTACK_OBJECT aliases Cloud (five), and
 * explicit values continue from Removed at six.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
    public enum BackupLocationTypeBrief
    {
        Unknown,
        Local,
        Network,
        Server,
        DriveRotation,
        Cloud,
        FILE_SYSTEM = Local,
        OPENSTACK_OBJECT = Cloud,
        Removed = 6,
        Usb = 7,
        Nas = 8,
        OffsiteLocal = 9,
        OffsiteVirtual = 10
    }
}
