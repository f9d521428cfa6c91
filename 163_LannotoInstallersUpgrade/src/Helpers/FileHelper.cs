/*
 * Computes a file's SHA-1 hash as a 0x-prefixed hex string, and builds timestamp strings that
 * Cleanup uses to name log archive folders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class FileHelper
    {
        public static string GenerateChecksum(string filePath)
        {
            using (var sha1 = SHA1.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    int bytesRead;
                    // Each pass reads 4096 * 512 = 2,097,152 bytes and feeds them to the hash, so
                    // the whole file is never held in memory.
                    var buffer = new byte[4096 * 512];

                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        sha1.TransformBlock(buffer, 0, bytesRead, null, 0);
                    }

                    // The hash must be finalized with an empty block before sha1.Hash can be read.
                    sha1.TransformFinalBlock(new byte[0], 0, 0);
                }

                return Checksums.HexStr(sha1.Hash);
            }
        }

        public static string GenerateTimestamp()
        {
            try
            {
                var now = DateTime.UtcNow;
                // Removing the $ separators leaves 14 digits, from year to second, in UTC.
                return now.ToString("yyyy$MM$dd$HH$mm$ss", CultureInfo.InvariantCulture).Replace("$", "");
            }
            catch (Exception)
            {
                // If formatting fails, a GUID is returned, so callers always get a non-empty name.
                return Guid.NewGuid().ToString();
            }
        }
    }
}
