/*
 * Computes a file's MD5 by streaming it in 2 MiB blocks and returns the digest as a hex string via
 * Checksums.HexStr.
 */
using System.IO;
using System.Security.Cryptography;
using Lannoto.Base.Utilities.Hashes;

namespace Lannoto.PhysicalBackup.Providers.ErrorReporter
{
    public static class FileHelper
    {
        public static string GenerateChecksum(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    int bytesRead;
                    const int bufferLength = 2 * 1024 * 1024;
                    var buffer = new byte[bufferLength];
                    while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                    }
                    // The empty final block completes the hash so md5.Hash can be read; an empty
                    // file still yields the MD5 of zero bytes.
                    md5.TransformFinalBlock(new byte[0], 0, 0);
                }

                return Checksums.HexStr(md5.Hash);
            }
        }
    }
}
