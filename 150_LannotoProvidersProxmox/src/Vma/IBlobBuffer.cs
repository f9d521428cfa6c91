/*
 * Contract for getting the VmaBlob found at a given uint offset in a buffer.
 */
namespace Lannoto.Providers.Proxmox.Vma
{
    public interface IBlobBuffer
    {
        VmaBlob GetBlobAt(uint blobOffset);
    }
}
