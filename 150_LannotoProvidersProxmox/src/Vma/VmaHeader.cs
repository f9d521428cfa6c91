/*
 * Parses and validates the fixed header of a VMA stream, then serves its config and device
 * entries. The constructor reads 60 bytes and checks the magic and version 1. It then reads the
 * rest up to HeaderSize and verifies the MD5 sum with the sum's own field zeroed. Finally it
 * decodes 256 config name offsets, 256 config data offsets and 256 device headers. The whole
 * header stays in _buffer, where GetBlobAt turns offsets relative to BlobBufferOffset into blobs.
 * GetVmConfig, Devices and RenderTo build on that lookup.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lannoto.Common.Core;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils.IO;
using Lannoto.Providers.CoreStuff;

namespace Lannoto.Providers.Proxmox.Vma;

public sealed class VmaHeader : IRenderableAsProperties, IBlobBuffer
{
    public const int Chunk1Size = 60;
    public const int MagicSize = 4;
    public static readonly ReadOnlyMemory<byte> Magic = new byte[] { (byte)'V', (byte)'M', (byte)'A', 0 };
    public readonly uint Version;
    public readonly Guid Uuid;
    public readonly ulong CTime;
    public const int MD5SumLength = 16;
    public readonly byte[] MD5Sum;
    public readonly uint BlobBufferOffset;
    public readonly uint BlobBufferSize;
    public readonly uint HeaderSize;
    public const int VmaMaxConfigs = 256;
    public uint[] ConfigNames;
    public uint[] ConfigData;
    public const int VmaMaxDevices = 256;
    public VmaDeviceInfoHeader[] DeviceInfoHeaders;
    public List<VmaBlob> Blobs;

    public DateTime CreationTimeUtc => SimpleConverter.UnixTimeToDateTime(CTime);

    /// <summary>
    /// Holds the complete header after construction; every blob lookup reads from it.
    /// </summary>
    private byte[] _buffer;
    private Dictionary<int, VmaDeviceInfoHeader> _devices;

    public VmaHeader(System.IO.Stream stream)
    {
        _buffer = new byte[Chunk1Size];
        if (StreamExtensions.ReadFull(stream, _buffer, 0, Chunk1Size) != Chunk1Size)
            throw new System.IO.EndOfStreamException();
        ReadOnlySpan<byte> span = _buffer;
        var reader = new MemoryReader(ref span, 0);
        if (!reader.ReadMemory(MagicSize).SequenceEqual(Magic.Span))
            throw new FormatException("Invalid header: Incorrect magic");
        Version = reader.ReadUInt32BE();
        if (Version != 1)
            throw new FormatException(FormattableString.Invariant($"Version {Version} is not supported"));
        Uuid = reader.ReadGuid();
        CTime = reader.ReadUInt64BE();
        var md5Position = reader.Position;
        // ToArray copies the stored sum, so zeroing that field in _buffer later leaves MD5Sum
        // intact.
        MD5Sum = reader.ReadMemory(MD5SumLength).ToArray();
        BlobBufferOffset = reader.ReadUInt32BE();
        BlobBufferSize = reader.ReadUInt32BE();
        HeaderSize = reader.ReadUInt32BE();
        // The checked cast makes a HeaderSize above int.MaxValue throw OverflowException instead
        // of turning negative.
        var headerSize = checked((int)HeaderSize);
        if (headerSize < Chunk1Size)
            throw new FormatException(FormattableString.Invariant($"Header size {HeaderSize} is too small"));
        // Grow the buffer only as header data actually arrives from the stream.
        var filled = reader.Position;
        while (filled < headerSize)
        {
            // Each step at most doubles the buffer, so an oversized HeaderSize on a short stream
            // fails with EndOfStreamException before any huge allocation. For example, HeaderSize
            // 200 reads 60 and then 80 more bytes.
            var chunk = Math.Min(headerSize - filled, filled);
            Array.Resize(ref _buffer, filled + chunk);
            if (StreamExtensions.ReadFull(stream, _buffer, filled, chunk) != chunk)
                throw new System.IO.EndOfStreamException();
            filled += chunk;
        }
        // The sum is computed over the whole header with its own 16-byte field read as zeros.
        for (int i = md5Position; i < md5Position + MD5SumLength; i++)
            _buffer[i] = 0;
        using (var md5 = MD5.Create())
        {
            var computedSum = md5.ComputeHash(_buffer);
            if (!ByteArray.EqualityComparer.Equals(MD5Sum, computedSum))
                throw new FormatException("Hash mismatch");
        }
        span = _buffer;
        // Resumes after the first 60 bytes, now on the fully read buffer.
        reader = new MemoryReader(ref span, reader.Position);
        // Skips 1984 bytes so the config name table starts at offset 2044. The two 256-entry uint
        // tables plus 4 skipped bytes then put the device headers at offset 4096.
        reader.Advance(1984);
        ConfigNames = reader.ReadUInt32BEArray(VmaMaxConfigs);
        ConfigData = reader.ReadUInt32BEArray(VmaMaxConfigs);
        reader.Advance(4);
        DeviceInfoHeaders = new VmaDeviceInfoHeader[VmaMaxDevices];
        for (int i = 0; i < DeviceInfoHeaders.Length; i++)
            DeviceInfoHeaders[i] = new VmaDeviceInfoHeader(ref reader, (byte)i, this);
        // The device headers must end exactly where the blob area starts.
        if (reader.Position != BlobBufferOffset)
        {
            throw new FormatException(
                $"Reader position ({reader.Position}) != BlobBufferOffset ({BlobBufferOffset})");
        }
    }

    public VmaBlob GetBlobAt(uint blobOffset)
    {
        // Offset 0 marks an absent blob, so callers get null.
        if (blobOffset == 0) return null;
        ReadOnlySpan<byte> span = _buffer;
        var reader = new MemoryReader(ref span, checked((int)(BlobBufferOffset + blobOffset)));
        return new VmaBlob(ref reader, blobOffset);
    }

    public (string name, string data) GetVmConfig(int index) => (
        GetBlobAt(ConfigNames[index])?.DecodeUTF8(),
        GetBlobAt(ConfigData[index])?.DecodeUTF8());

    public IDictionary<int, VmaDeviceInfoHeader> Devices
    {
        get
        {
            // Built once and cached. Slots with a zero name offset are left out, and the keys stay
            // the slot indexes.
            if (_devices is null)
            {
                var newDevices = new Dictionary<int, VmaDeviceInfoHeader>();
                for (int i = 0; i < DeviceInfoHeaders.Length; i++)
                {
                    if (DeviceInfoHeaders[i].DeviceNameOffset > 0)
                        newDevices[i] = DeviceInfoHeaders[i];
                }
                _devices = newDevices;
            }
            return _devices;
        }
    }

    private void RenderBlob(IDictionary<string, object> props, string name, uint blobOffset)
    {
        if (blobOffset > 0)
            props[name] = GetBlobAt(blobOffset);
    }

    private void RenderBlobOffsets(IDictionary<string, object> props, string name, uint[] blobOffsets)
    {
        var configs = new Dictionary<string, object>();
        for (var i = 0; i < blobOffsets.Length; i++)
            RenderBlob(configs, i.ToString(System.Globalization.CultureInfo.InvariantCulture), blobOffsets[i]);
        props[name] = configs;
    }

    public void RenderTo(IDictionary<string, object> props)
    {
        props["Version"] = Version;
        props["Uuid"] = Uuid;
        props["CTime"] = CTime;
        props["CreationTimeUtc"] = CreationTimeUtc;
        props["MD5Sum"] = MD5Sum;
        props["BlobBufferOffset"] = BlobBufferOffset;
        props["BlobBufferSize"] = BlobBufferSize;
        props["HeaderSize"] = HeaderSize;
        RenderBlobOffsets(props, nameof(ConfigNames), ConfigNames);
        RenderBlobOffsets(props, nameof(ConfigData), ConfigData);
        props["Devices"] = Devices;
    }
}
