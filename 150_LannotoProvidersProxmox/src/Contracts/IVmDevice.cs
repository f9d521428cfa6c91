/*
 * Describes one VM disk device by name, file, storage id and physical size in bytes.
 */
using Lannoto.Providers.Proxmox.Opera;

namespace Lannoto.Providers.Proxmox.Contracts
{
    public interface IVmDevice
    {
        string Name { get; }
        string File { get; }
        string StorageId { get; }
        long PhysicalSizeInBytes { get; }
    }
}
