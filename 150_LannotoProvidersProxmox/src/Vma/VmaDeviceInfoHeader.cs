/*
 * Parses one 32-byte device table entry: name offset, four skipped bytes, device size and sixteen
 * skipped bytes, all big-endian. The name is looked up through the blob buffer, and DevId is the
 * table index supplied by the caller.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

public sealed class VmaDeviceInfoHeader : IRenderableAsProperties
{
    public readonly uint DeviceNameOffset;
    public readonly ulong DeviceSize;
    public readonly string Name;
    public readonly byte DevId;

    public VmaDeviceInfoHeader(ref MemoryReader reader, byte devId, IBlobBuffer blobBuffer)
    {
        DevId = devId;
        DeviceNameOffset = reader.ReadUInt32BE();
        reader.Advance(4);
        DeviceSize = reader.ReadUInt64BE();
        reader.Advance(16);
        // Offset 0 gets no blob from VmaHeader.GetBlobAt, which leaves Name null.
        var nameBlob = blobBuffer.GetBlobAt(DeviceNameOffset);
        Name = nameBlob?.DecodeUTF8();
    }

    public void RenderTo(IDictionary<string, object> props)
    {
        props["DevId"] = DevId;
        props["DeviceSize"] = DeviceSize;
        props["Name"] = $"{Name}, DeviceNameOffset: {DeviceNameOffset}";
    }

    public override string ToString() => $"{DevId}{":"}{Name}";
}
