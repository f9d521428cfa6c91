/*
 * Dirty-bitmap states backed by long: Clean is 0 and Dirty is 1.
 */
namespace Lannoto.Providers.Proxmox.Opera.Data;

public enum QemuDirtyBitmapStates : long
{
    Clean = 0,
    Dirty = 1
}
