/*
 * Byte size and value range of an unsigned 24-bit integer.
 */
namespace Lannoto.Store.Kernel
{
    public static class UInt24
    {
        public const int SizeInBytes = 3;
        public const uint MinValue = 0;
        public const uint MaxValue = 0xffffff;
    }
}
