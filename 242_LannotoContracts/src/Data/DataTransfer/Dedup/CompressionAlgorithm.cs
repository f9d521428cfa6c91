/*
 * Compression choice held in an unsigned 16-bit value; QuickLZ is 0 and None is 2.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup
{
    public enum CompressionAlgorithm : UInt16
    {
        QuickLZ,
        SharpZipLib,
        None,
        LZ4
    }
}
