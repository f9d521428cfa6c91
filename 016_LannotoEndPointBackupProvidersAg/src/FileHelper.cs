using System.IO;
using System.Security.Cryptography;
using Lannoto.Base.Utilities.Hashes;

namespace Lannoto.EndPointBackup.Providers.Agent.ErrorReporter
{
    public static class FileHelper
    {
        /// <summary>
        /// Static wrapper to use MD5 calculations
        /// </summary>
        /// <param name="filePath">Path to file as string</param>
        /// <returns>Checksum as a string</returns>
        public static string GenerateChecksum(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            {
                using (FileStream stream = File.OpenRead(filePath))
                {
                    int read;
                    byte[] buffer = new byte[2 * 1024 * 1024];
                    while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        // Transform all the way through until the last block
                        md5.TransformBlock(buffer, 0, read, null, 0);
                    }

                    md5.TransformFinalBlock(new byte[0], 0, 0);

                    return Checksums.HexStr(md5.Hash);
                }
            }
        }
    }
}
