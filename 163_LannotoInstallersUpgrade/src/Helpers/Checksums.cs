/*
 * Formats bytes as an uppercase hex string with a 0x prefix, and compares two such strings
 * exactly.
 */
using System;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class Checksums
    {
        public static string HexStr(byte[] data)
        {
            const string hexArr = "0123456789ABCDEF";
            var index = 0;
            var hexStart = 2;
            // Each byte takes two characters, plus two for the prefix, so a 20-byte SHA-1 hash
            // gives 42 characters.
            var chars = new char[(data.Length * 2) + 2];

            chars[0] = '0'; // hex prefix start
            chars[1] = 'x'; // hex prefix end

            while (index < data.Length)
            {
                var d = data[index++];
                // The high nibble comes first, then the low one, so byte 0xAF gives 'A' then 'F'.
                chars[hexStart++] = hexArr[d / 16];
                chars[hexStart++] = hexArr[d % 16];
            }
            return new string(chars, 0, chars.Length);
        }

        public static bool Match(string checksumA, string checksumB)
        {
            // Ordinal and case-sensitive, and it throws if checksumA is null.
            return checksumA.Equals(checksumB);
        }
    }
}
