/*
 * File utilities for the upgrade: an SHA-1 checksum in the format Checksums.HexStr gives, a
 * timestamp usable in folder names, status-file creation and writing, and moving a folder's files.
 * Apart from GenerateChecksum, the methods catch their exceptions and report through a return
 * value or a fallback instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Lannoto.PhysicalBackup.Upgrade.Helpers
{
    public class FileHelper
    {
        /// <summary>
        /// Streams the file in 2 MiB blocks into the hash, so large installers are never read whole
        /// into memory. An empty file still yields the hash of empty input.
        /// </summary>
        public static string GenerateChecksum(string filePath)
        {
            using (var hash = SHA1.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    const int bufferSize = 1024 * 1024 * 2;

                    int amountRead;
                    var buffer = new byte[bufferSize];
                    while ((amountRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        if (amountRead == buffer.Length)
                        {
                            hash.TransformBlock(buffer, 0, buffer.Length, null, 0);
                        }
                        else
                        {
                            hash.TransformBlock(buffer, 0, amountRead, null, 0);
                        }
                    }
                    // The empty final block completes the hash and must come before hash.Hash is
                    // read.
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                }
                return Checksums.HexStr(hash.Hash);
            }
        }

        /// <summary>
        /// Uses hyphens instead of colons in the time so the result can form part of a folder name.
        /// If formatting throws, a GUID string is returned instead.
        /// </summary>
        public static string GenerateTimestamp()
        {
            try
            {
                var dateTime = DateTime.UtcNow;
                return dateTime.ToString("yyyy-MM-dd HH-mm-ss");
            }
            catch (Exception)
            {
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Creates an empty file only when none exists, leaving existing content in place. The
        /// returned stream is disposed so the file is not kept open.
        /// </summary>
        public static bool CreateFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Logger.Info("Creating status file with path: " + filePath);
                    File.Create(filePath).Dispose();
                }
                else
                {
                    Logger.Info("Status file already exists, setting status.");
                }
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to create status file with error: " + ex.ToString());
                return false;
            }
            return true;
        }

        public static bool WriteToFile(string filePath, string content)
        {
            try
            {
                Logger.Info("Writing to status file with message: " + content);
                File.WriteAllText(filePath, content);
            }
            catch (Exception ex)
            {
                Logger.Info("Failed to write to status file with error: " + ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves only the top-level files of source into target. skipExtension is compared with
        /// FileInfo.Extension, which includes the dot, as in .dat, and an empty value moves every
        /// file. On any error it returns false, and files already moved stay in target.
        /// </summary>
        public static bool MoveAllFiles(string source, string target, string skipExtension)
        {
            try
            {
                var sourceDir = new DirectoryInfo(source);
                var targetDir = new DirectoryInfo(target);

                foreach (var file in sourceDir.GetFiles())
                {
                    if (!string.IsNullOrEmpty(skipExtension))
                    {
                        if (file.Extension != skipExtension)
                        {
                            file.MoveTo(Path.Combine(targetDir.FullName, file.Name));
                        }
                    } else
                    {
                        file.MoveTo(Path.Combine(targetDir.FullName, file.Name));
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
