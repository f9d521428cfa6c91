/*
 * Parses one 8-byte extent block entry: a big-endian 16-bit mask, one skipped byte, the device ID
 * byte and a big-endian 32-bit cluster number.
 */
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

public class VmaBlockInfo
{
    public readonly ushort Mask;
    public readonly byte DevId;
    public readonly uint ClusterNum;

    public VmaBlockInfo(ref MemoryReader reader)
    {
        Mask = reader.ReadUInt16BE();
        reader.Advance(1);
        DevId = reader.ReadUInt8();
        ClusterNum = reader.ReadUInt32BE();
    }

    public override string ToString() => $"Dev:{DevId,3} Cluster:{ClusterNum,10} Mask:{Mask:X4}";
}
