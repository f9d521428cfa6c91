namespace Lannoto.Providers.V6DT.Filters
{
    /// <summary>
    /// Block sizes of the RD readers: BLOCK_FINE is the 128 KiB block that the signature and
    /// restore databases hash and look up; FILE_BUFFER_LENGTH, a whole number of such blocks, is
    /// the most that one sequential read or zero fill takes at a time.
    /// </summary>
    internal static class Constant
    {
        public const int BLOCK_FINE = 0x20000;
        public const int FILE_BUFFER_LENGTH = 8 * BLOCK_FINE;
    }
}
