/*
 * Reads and checks one 512-byte VMA extent header from a stream: magic "VMAE", two skipped bytes,
 * block count, UUID and MD5 sum, then 59 block entries of 8 bytes each. The MD5 is verified over
 * the whole header with its own field zeroed. ReadFrom tells a clean end of stream apart from a
 * truncated header. RenderTo lists only entries that name a device.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

public sealed class VmaExtentHeader : IRenderableAsProperties
{
    public const int HeaderSize = 512;
    public const int MagicSize = 4;
    public static readonly ReadOnlyMemory<byte> Magic = new byte[] { (byte)'V', (byte)'M', (byte)'A', (byte)'E' };
    public ushort BlockCount;
    public readonly Guid Uuid;
    public const int MD5SumLength = 16;
    public readonly byte[] MD5Sum;
    public const int ClustersPerExtent = 59;
    public VmaBlockInfo[] BlockInfos;

    private byte[] _buffer;

    private VmaExtentHeader(byte[] buffer)
    {
        _buffer = buffer;
        ReadOnlySpan<byte> span = _buffer;
        var reader = new MemoryReader(ref span, 0);
        if (!reader.ReadMemory(MagicSize).SequenceEqual(Magic.Span))
            throw new FormatException("Invalid header: Incorrect magic");
        reader.Advance(2);
        BlockCount = reader.ReadUInt16BE();
        Uuid = reader.ReadGuid();
        // The MD5 field starts at byte 24: 4 magic, 2 skipped, 2 count and 16 UUID bytes.
        var md5Position = reader.Position;
        MD5Sum = reader.ReadMemory(MD5SumLength).ToArray();
        // The stored sum has already been copied out. The field is zeroed because the sum is
        // checked over the header with those bytes set to zero, and _buffer keeps the zeros
        // afterwards.
        for (int i = md5Position; i < md5Position + MD5SumLength; i++)
            _buffer[i] = 0;
        using (var md5 = MD5.Create())
        {
            var computedSum = md5.ComputeHash(_buffer);
            if (!ByteArray.EqualityComparer.Equals(MD5Sum, computedSum))
                throw new FormatException("Hash mismatch");
        }
        BlockInfos = new VmaBlockInfo[ClustersPerExtent];
        for (int i = 0; i < BlockInfos.Length; i++)
            BlockInfos[i] = new VmaBlockInfo(ref reader);
        // 40 bytes of fields plus 59 × 8 bytes of block entries come to exactly 512.
        if (reader.Position != HeaderSize)
        {
            throw new FormatException(
                $"Reader position ({reader.Position}) != BlobBufferOffset ({HeaderSize})");
        }
    }

    public static VmaExtentHeader ReadFrom(System.IO.Stream stream)
    {
        var buffer = new byte[HeaderSize];
        var c = StreamExtensions.ReadFull(stream, buffer, 0, HeaderSize);
        if (c == HeaderSize)
            return new VmaExtentHeader(buffer);
        // A count of 0 marks the end after the last extent; any other short count raises.
        if (c == 0) // Correct EoF.
            return null;
        throw new System.IO.EndOfStreamException($"Read {c} bytes of data but expected {HeaderSize}");
    }

    private void RenderBlockInfos(IDictionary<string, object> props)
    {
        var blockInfos = new Dictionary<string, object>();
        for (int i = 0; i < BlockInfos.Length; i++)
        {
            // Entries with device ID 0 are left out.
            if (BlockInfos[i].DevId > 0)
                blockInfos[i.ToString(System.Globalization.CultureInfo.InvariantCulture)] = BlockInfos[i];
        }
        props["BlockInfos"] = blockInfos;
    }

    public void RenderTo(IDictionary<string, object> props)
    {
        props["BlockCount"] = BlockCount;
        props["Uuid"] = Uuid;
        props["MD5Sum"] = MD5Sum;
        RenderBlockInfos(props);
    }
}
