/*
 * Formats hash bytes as text and compares checksum strings.
 */
namespace Lannoto.PhysicalBackup.Upgrade.Helpers
{
    public static class Checksums
    {
        /// <summary>
        /// Produces 0x followed by two uppercase hex digits per byte, so the bytes 0x0A, 0xFF give
        /// 0x0AFF and a 20-byte SHA-1 hash gives 42 characters.
        /// </summary>
        public static string HexStr(byte[] data)
        {
            var hexDigits = new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            var index = 0;
            var cursor = 2;
            var length = data.Length;
            var chars = new char[length * 2 + 2];
            chars[0] = '0';
            chars[1] = 'x';
            while (index < length)
            {
                var ch = data[index++];
                chars[cursor++] = hexDigits[ch / 16];
                chars[cursor++] = hexDigits[ch % 16];
            }
            return new string(chars, 0, chars.Length);
        }
        /// <summary>
        /// The comparison is ordinal and case-sensitive, so an expected checksum must use the same
        /// 0x prefix and uppercase digits.
        /// </summary>
        public static bool Match(string checksumA, string checksumB)
        {
            return checksumA.Equals(checksumB);
        }
    }
}
