namespace Lannoto.Common.Compression
{
    /// <summary>
    /// How stored data is compressed. The ushort backing type fixes its stored size at two bytes.
    /// Default and Disabled are other names for None, Quicklz for QuickLZLevel1.
    /// </summary>
    public enum CompressionAlgorithm : ushort
    {
        None = 0,
        Default = None,
        Disabled = None,
        QuickLZLevel1 = 1,
        Quicklz = QuickLZLevel1,
        GZip = 2,
        Zstd = 3,
        CAMiniZ = 4,
        Unknown = ushort.MaxValue,
    }
}
