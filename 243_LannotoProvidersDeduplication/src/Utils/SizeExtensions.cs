namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// Binary size units: 4.MB() is 4 * 1024 * 1024 bytes.
    /// </summary>
    public static class SizeExtensions
    {
        public static long MB(this int value)
        {
            return value * 1024L * 1024L;
        }
    }
}
