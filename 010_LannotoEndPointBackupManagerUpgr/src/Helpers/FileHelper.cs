/*
 * Holds the file-system steps of the upgrade: hashing a downloaded installer, naming archive
 * folders, creating and writing the status file, and moving files into an archive. All members
 * except GenerateChecksum catch their own exceptions and report the outcome through a bool or a
 * fallback value.
 */
using System;
using System.IO;

namespace Lannoto.EndPointBackup.Manager.Upgrade.Helpers
{
	public class FileHelper
	{
		/// <summary>
		/// Streams the file through SHA-1 in 2 MiB chunks, so a large installer is never loaded
		/// whole. The empty TransformFinalBlock completes the hash before Hash is read.
		/// </summary>
		public static string GenerateChecksum(string filePath)
		{
			using (var hasher = System.Security.Cryptography.SHA1.Create())
			{
				using (var stream = File.OpenRead(filePath))
				{
					int c;
					const int bufferSize = (2 * 1024 * 1024);
					byte[] b = new byte[bufferSize];
					while ((c = stream.Read(b, 0, b.Length)) != 0)
					{
						hasher.TransformBlock(b, 0, c, null, 0);
					}

					hasher.TransformFinalBlock(new byte[0], 0, 0);
				}
				return Checksums.HexStr(hasher.Hash);
			}
		}

		public static string GenerateTimestamp()
		{
			try
			{
				var now = DateTime.UtcNow;

				// Dashes stand in for colons so the text can be used in a folder name.
				return now.ToString("yyyy-MM-dd HH-mm-ss");
			}
			catch (Exception)
			{
				return Guid.NewGuid().ToString();
			}
		}

		public static bool CreateFile(string filePath)
		{
			try
			{
				if (!File.Exists(filePath))
				{
					Logger.Info($"Creating status file with path: {filePath}");
					// The stream is disposed at once so that later writes can open the file.
					var fs = File.Create(filePath);
					fs.Dispose();
				}
				else
				{
					Logger.Info("Status file already exists, setting status.");
				}
			}
			catch (Exception e)
			{
				Logger.Info("Failed to create status file with error: " + e.ToString());
				return false;
			}

			return true;
		}

		public static bool WriteToFile(string filePath, string content)
		{
			try
			{
				Logger.Info($"Writing to status file with message: {content}");
				File.WriteAllText(filePath, content);
			}
			catch (Exception e)
			{
				Logger.Info("Failed to write to status file with error: " + e.ToString());
				return false;
			}

			return true;
		}

		/// <summary>
		/// Moves only the top-level files of source. The extension test is exact and includes the
		/// dot, e.g. ".dat". The first failure, such as a name already present in target, stops the
		/// loop and returns false, and any earlier moves stay done.
		/// </summary>
		public static bool MoveAllFiles(string source, string target, string skipExtension)
		{
			try
			{
				var sourceDir = new DirectoryInfo(source);
				var targetDir = new DirectoryInfo(target);
				var files = sourceDir.GetFiles();

				foreach (var file in files)
				{
					if (!string.IsNullOrEmpty(skipExtension))
					{
						if (file.Extension == skipExtension)
						{
							continue;
						}
					}

					file.MoveTo(Path.Combine(targetDir.FullName, file.Name));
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
