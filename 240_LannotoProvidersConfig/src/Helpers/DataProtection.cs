/*
 * Holds a fixed byte array exposed as a shared entropy key.
 */
namespace Lannoto.Providers.Config.Helpers
{
    public static class DataProtection
    {
        public static readonly byte[] EntropyKey = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, };
    }
}
