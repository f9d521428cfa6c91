/*
 * Static helpers for file work: one streams a file through SHA1 and returns the digest as a hex
 * string via Checksums.HexStr, the other builds a compact UTC timestamp string and falls back to a
 * new GUID if formatting throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.Installers.Upgrade.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Generates a hex encoded SHA1 checksum of the file
        /// </summary>
        public static string GenerateChecksum(string filePath)
        {
            using (var algorithm = SHA1.Create())
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    int count;
                    // A 2 MiB buffer reads the file in chunks, so large files are never held in
                    // memory whole.
                    var buffer = new byte[2*1024*1024];
                    while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Only the count bytes just read are hashed, so a short final read adds no
                        // stale buffer bytes.
                        algorithm.TransformBlock(buffer, 0, count, null, 0);
                    }

                    // The empty final block completes the hash; algorithm.Hash is only available
                    // after this call.
                    algorithm.TransformFinalBlock(new byte[0], 0, 0);
                }

                return Checksums.HexStr(algorithm.Hash);
            }
        }

        /// <summary>
        /// Generate a timestamp in the form YYYYMMDDHHMMSS
        /// </summary>
        public static string GenerateTimestamp()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // The format is written with $ separators, which are then removed, leaving 14
                // digits for year, month, day, hour, minute and second.
                return now.ToString("yyyy$MM$dd$HH$mm$ss", CultureInfo.InvariantCulture).Replace("$", "");
            }
            catch (Exception)
            {
                // This fallback has a different shape from the 14-digit timestamp.
                return Guid.NewGuid().ToString();
            }
        }
    }
}
