/*
 * Gives file-system and drive access straight against the local machine. Directory browsing
 * (ListDirectory, GetDriveInfo, GetDrivesInfo) builds directory-info trees one level deep and
 * swallows per-entry access errors so that a listing still comes back. File listing filters by
 * normalised extensions. Drive queries and free-space checks go to the LocalDrives and NetworkUtil
 * helpers. Paths produced here go through PreparePath, which delegates to BasicPathOps.AddSlash,
 * so directory paths handed out carry the form that helper produces.
 */
namespace Lannoto.Providers.DriveManagement
{
	using Lannoto.Base.Drives;
	using static Lannoto.Base.IO.Paths;
	using Lannoto.Common.Core;
	using Lannoto.Common.Tracing;
	using Lannoto.Contracts.Data.DriveManagement;
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	public class DirectDriveProvider : IDriveProvider
	{
		public DirectDriveProvider()
		{
		}

		#region Directory Operations

		/// <summary>
		/// Creates a new directory in a specified parent directory.
		/// </summary>
		public bool CreateNewDirectory(string parentPath, string folderName, out string newFolderPath,
				out bool invalidFolderName, out bool folderAlreadyExists)
		{
			invalidFolderName = false;
			folderAlreadyExists = false;
			newFolderPath = "";

			// Empty names and names with invalid path or file-name characters are rejected, with
			// the reason reported through invalidFolderName rather than an exception.
			if (folderName == "" || folderName.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
				folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
			{
				invalidFolderName = true;
				return false;
			}

			// The new path is the prepared parent with the name appended directly, so the result
			// depends on PreparePath ending the parent with a separator.
			if (Directory.Exists(this.PreparePath(parentPath) + folderName))
			{
				folderAlreadyExists = true;
				return false;
			}

			newFolderPath = this.PreparePath(parentPath) + folderName;

			// Only a name collision that exists before this call is reported through the out flag;
			// errors from the creation itself propagate.
			Directory.CreateDirectory(newFolderPath);

			return true;
		}

		public LannotoDriveInfo GetDriveInfo(string drivePath, string driveLetter, bool ignoreHiddenOrSystem = true)
		{
			// A bare drive letter such as C is widened to a root path such as C:\ before listing.
			if (drivePath.Length == 1)
			{
				drivePath += ":" + Path.DirectorySeparatorChar;
			}

			return new LannotoDriveInfo
			{
				DriveName = driveLetter,
				DrivePath = drivePath,
				SubDirectories = this.ListDirectory(drivePath, ignoreHiddenOrSystem)
			};
		}

		public List<LannotoDriveInfo> GetDrivesInfo(bool ignoreHiddenOrSystem = true)
		{
			var drives = new List<LannotoDriveInfo>();

			foreach (var drive in DriveInfo.GetDrives())
			{
				// The first character of the root directory is passed as the path, so GetDriveInfo
				// widens it to a root, while drive.Name becomes the display name.
				drives.Add(this.GetDriveInfo(drive.RootDirectory.FullName[0].ToString(), drive.Name, ignoreHiddenOrSystem));
			}

			return drives;
		}

		/// <summary>
		/// Lists the Directory info objects in a specified directory
		/// </summary>
		/// <param name="ignoreHiddenOrSystem">
		/// Pass true to ignore Directory Info objects with System or Hidden attributes
		/// </param>
		public List<LannotoDirectoryInfo> ListDirectory(string directoryPath, bool ignoreHiddenOrSystem = true)
		{
			var directories = new List<LannotoDirectoryInfo>();

			// A null or empty path, a missing directory, or a failure while enumerating the
			// directory all return an empty list instead of throwing.
			if (!string.IsNullOrEmpty(directoryPath))
			{
				try
				{
					var directoryInfo = new DirectoryInfo(directoryPath);

					if (directoryInfo.Exists)
					{
						foreach (var subDir in directoryInfo.GetDirectories())
						{
							try
							{
								if (ignoreHiddenOrSystem)
								{
									// The attribute flags are matched through their string form,
									// so any subdirectory carrying Hidden or System is skipped
									// when filtering is on.
									if (subDir.Attributes.ToString().Contains("Hidden") ||
											subDir.Attributes.ToString().Contains("System"))
									{
										continue;
									}
								}

								// HasFiles enumerates each subdirectory's files and
								// HasChildDirectories enumerates its subdirectories, so every
								// listed entry costs two extra directory reads. An entry that
								// fails either read is silently left out.
								directories.Add(
									new LannotoDirectoryInfo
									{
										DirectoryName = subDir.Name,
										DirectoryFullPath = this.PreparePath(subDir.FullName),
										HasChildDirectories = this.HasSubDirectories(this.PreparePath(subDir.FullName)),
										ParentDirectoryFullPath = directoryPath,
										HasFiles = subDir.GetFiles().Length > 0
									});
							}
							catch (Exception)
							{
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}

			return directories;
		}
		#endregion

		#region File Operations

		public List<LannotoFileInfo> ListFiles(string directoryPath, IEnumerable<string> allowedFileExtensions)
		{
			// FullLocation holds the containing directory, not the file's own full path.
			return DirectoryGetFiles(directoryPath, allowedFileExtensions)
					.Select(file =>
					new LannotoFileInfo
					{
						FullLocation = file.Directory.FullName,
						Filename = file.Name
					})
					.ToList();
		}

		private static IEnumerable<FileInfo> DirectoryGetFiles(string directory, IEnumerable<string> extensions = null)
		{
			// A missing directory makes GetFiles throw, and that exception reaches ListFiles'
			// caller.
			var enumeratedFiles = new DirectoryInfo(directory).GetFiles();

			// A null extension list means no filter, while an empty list leaves the set empty and
			// matches no files.
			if (extensions == null)
			{
				return enumeratedFiles;
			}

			// Blank entries are dropped and a leading dot is added when missing, so txt and .TXT
			// both become .txt.
			extensions = extensions.Where(ex => !string.IsNullOrEmpty(ex))
				.Select(ex => (ex[0] == '.' ? ex : $".{ex}").ToLowerInvariant());

			// The set compares case-insensitively, so a file ending in .TXT matches an allowed
			// .txt.
			var allowedExtensions = new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);

			return enumeratedFiles.Where(f => allowedExtensions.Contains(f.Extension));
		}

		#endregion

		#region Drive Operations

		public List<Contracts.Data.Hardware.LogicalDrive> ListLogicalDrives(
			bool refreshCache,
			int refreshTimeout)
		{
			return LocalDrives.GetLogicalDrivesSync();
		}

		public Contracts.Data.Hardware.LogicalDrive GetSingleDrive(string driveLetterOrVolumeSerialNumber,
			bool volumeSerialNumber = false)
		{
			return LocalDrives.GetSingleDrive(driveLetterOrVolumeSerialNumber, volumeSerialNumber);
		}

		public bool IsDriveUsb(string volumeSerialNumber)
		{
			throw new NotImplementedException();
		}

		public bool IsDriveRdx(string volumeSerialNumber)
		{
			throw new NotImplementedException();
		}

		public string GetDriveLetter(string volumeSerialNumber)
		{
			throw new NotImplementedException();
		}

		public string GetVolumeSerialNumber(string driveLetter)
		{
			throw new NotImplementedException();
		}

		public bool IsDriveConnected(string volumeSerialNumber)
		{
			throw new NotImplementedException();
		}

		#endregion Drive Operations

		#region Other utilities

		private bool HasSubDirectories(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			var drive = new DirectoryInfo(path);
			// Returns false for a missing directory instead of throwing.
			return drive.Exists && drive.GetDirectories().Any();
		}

		public string PreparePath(string path)
		{
			return BasicPathOps.AddSlash(path);
		}

		public bool FolderExists(string path)
		{
			return Base.IO.FolderOp.Exists(path);
		}

		public bool FileExists(string path)
		{
			return Base.IO.FileOp.Exists(path);
		}

		public void DeleteFile(string path)
		{
			Base.IO.FileOp.SafeDelete(path);
		}

		public long GetFreeSpace(BackupLocation backupLocation, out long totalSpace)
		{
			Tracer.Info($"Getting free space for backup location {backupLocation}", this, "GetFreeSpace");

			totalSpace = 0;
			long freeSpace = 0;

			// Network locations are measured through their UNC path; local ones through the drive
			// found by volume serial number.
			if (backupLocation.LocationType == LocationType.Network)
			{
				NetworkUtil.GetUncDriveSizes((backupLocation as NetworkBackupLocation).UncPath, out totalSpace, out freeSpace);
			}
			else if (backupLocation.LocationType == LocationType.Local)
			{
				var locatedDrive = LocalDrives.GetSingleDrive((backupLocation as LocalBackupLocation).VolumeSerialNumber, true);
				try
				{
					// If the total size does not parse, totalSpace stays 0 and the method goes on,
					// but a free-space value that does not parse throws.
					totalSpace = long.Parse(locatedDrive.Size);
				}
				catch
				{
					// ignored
				}

				freeSpace = long.Parse(locatedDrive.FreeSpace);
			}
			else
			{
				// Every other location type is rejected.
				throw new NotImplementedException("Backup location type unsupported for free space checks: " + backupLocation.LocationType);
			}

			// Both values are logged as raw bytes followed by a human-readable form.
			var extendedProperties = new Dictionary<string, object>
			{
				{"Free space", $"{freeSpace} ({StringUtilities.FormatBytesAsHumanReadable(freeSpace)})"},
				{"Total Space", $"{totalSpace} ({StringUtilities.FormatBytesAsHumanReadable(totalSpace)})"}
			};

			Tracer.Info($"Got free space for backup location {backupLocation}", extendedProperties, this, "GetFreeSpace");

			return freeSpace;
		}

		public long GetFreeSpace(string path, out long totalSpace)
		{
			totalSpace = 0;
			long freeSpace = 0;

			// A path counted as a network location is measured as a UNC share; anything else is
			// resolved through its drive letter.
			if (BasicPathOps.IsNetworkLocation(path))
			{
				NetworkUtil.GetUncDriveSizes(path, out totalSpace, out freeSpace);

				return freeSpace;
			}
			else
			{
				var tempLocalDriveLetter = BasicPathOps.GetDriveLetter(path).ToString(CultureInfo.InvariantCulture);
				var locatedDrive = LocalDrives.GetSingleDrive(tempLocalDriveLetter);

				try
				{
					totalSpace = long.Parse(locatedDrive.Size);
				}
				catch
				{
					// ignored
				}

				// As in the location overload, only the total size falls back to 0 on a parse
				// failure.
				return long.Parse(locatedDrive.FreeSpace);
			}
		}

		#endregion Other
	}
}
