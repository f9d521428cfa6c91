/*
 * Holds one length-prefixed entry of a VMA blob buffer: a little-endian 16-bit size followed by
 * that many bytes, tagged with its offset inside the buffer. It renders as text when UTF-8
 * decoding succeeds, and as raw bytes otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

public class VmaBlob : IRenderableAsProperties
{
    public readonly uint Offset;
    public readonly ushort Size;
    public readonly byte[] Data;

    public VmaBlob(ref MemoryReader reader, uint offset)
    {
        Size = reader.ReadUInt16LE();
        Data = reader.ReadMemory(Size).ToArray();
        Offset = offset;
    }

    public string DecodeUTF8()
    {
        try
        {
            int size = Data.Length;
            // One trailing NUL terminator is dropped. With empty Data this index throws, and the
            // catch turns that into null.
            if (Data[Data.Length - 1] == 0) size--;
            return Encoding.UTF8.GetString(Data, 0, size);
        }
        catch { }
        return null;
    }

    public void RenderTo(IDictionary<string, object> props)
    {
        props["Size"] = FormattableString.Invariant($"{Size} B at offset {Offset}");
        var strValue = DecodeUTF8();
        if (strValue is null)
            props["Data"] = Data;
        else
            props["String"] = strValue;
    }
}
