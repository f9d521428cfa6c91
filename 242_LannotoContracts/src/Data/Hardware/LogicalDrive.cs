/*
 * Describes one logical volume as strings plus a drive-type enum, and turns that description into
 * a full copy, a local backup location or a network backup location. The text fields start empty
 * except Size and HostId, which start null. Both backup conversions read the sizes with
 * Int64.Parse, so FreeSpace and Size must hold whole numbers before either is called. A nested
 * delegate and event-args pair lets code report a gathered list of drives or the exception that
 * stopped the gathering.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Contracts.Data.Hardware
{
	[Serializable]
	public class LogicalDrive
	{
		public delegate void DriveCollectionReady(DriveCollectionReadyEventArgs e);

		/// <summary>
		/// Carries the outcome of gathering drives; the constructor stores both arguments as given
		/// with no check, so either field can be null and nothing ties one to the other.
		/// </summary>
		public class DriveCollectionReadyEventArgs : EventArgs
		{
			public Exception Ex;

			public List<LogicalDrive> DriveCollection;

			public DriveCollectionReadyEventArgs(Exception ex, List<LogicalDrive> driveCollection)
			{
				this.Ex = ex;
				this.DriveCollection = driveCollection;
			}
		}

		private string description = "";

		private string deviceId = "";

		private string driveType = "";

		/// <summary>
		/// Backs DriveTypeId and is also what the DriveType getter reads; until set it holds the
		/// enum's default value.
		/// </summary>
		private Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType driveTypeId;

		private string fileSystem = "";

		private string freeSpace = "";

		private string name = "";

		private string size;

		private string volumeName = "";

		private string volumeSerialNumber = "";

		private string uncPath = "";

		private string hostId;

		public string UserName
		{
			get;
			set;
		}

		public string Password
		{
			get;
			set;
		}

		public string Domain
		{
			get;
			set;
		}

		public string SubFolderPath
		{
			get;
			set;
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		public string DeviceId
		{
			get
			{
				return this.deviceId;
			}
			set
			{
				this.deviceId = value;
			}
		}

		public Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType DriveTypeId
		{
			get
			{
				return this.driveTypeId;
			}
			set
			{
				this.driveTypeId = value;
			}
		}

		public string DriveType
		{
			get
			{
				// Maps DriveTypeId to a display label, e.g. CD_ROM yields "Optical Drive" and
				// LOCAL_DISK yields "Local Disk"; any value not tested here yields "Unknown".
				Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType driveType = this.driveTypeId;
				if (driveType == Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType.REMOVABLE_DISK)
				{
					return "Removable Disk";
				}
				if (driveType == Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType.LOCAL_DISK)
				{
					return "Local Disk";
				}
				if (driveType == Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType.NETWORK_DRIVE)
				{
					return "Network Drive";
				}
				if (driveType == Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType.CD_ROM)
				{
					return "Optical Drive";
				}
				if (driveType == Lannoto.Vmb.SharedContracts.Data.Hardware.DriveType.RAM_DISK)
				{
					return "Ram Disk";
				}
				else
				{
					return "Unknown";
				}
			}
			set
			{
				this.driveType = value;
			}
		}

		public string FileSystem
		{
			get
			{
				return this.fileSystem;
			}
			set
			{
				this.fileSystem = value;
			}
		}

		public string FreeSpace
		{
			get
			{
				return this.freeSpace;
			}
			set
			{
				this.freeSpace = value;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public string Size
		{
			get
			{
				return this.size;
			}
			set
			{
				this.size = value;
			}
		}

		public string VolumeName
		{
			get
			{
				return this.volumeName;
			}
			set
			{
				this.volumeName = value;
			}
		}

		public string VolumeSerialNumber
		{
			get
			{
				return this.volumeSerialNumber;
			}
			set
			{
				this.volumeSerialNumber = value;
			}
		}

		public string UncPath
		{
			get
			{
				return this.uncPath;
			}
			set
			{
				this.uncPath = value;
			}
		}

		public string HostId
		{
			get
			{
				return this.hostId;
			}
			set
			{
				this.hostId = value;
			}
		}

		public LogicalDrive()
		{
		}

		/// <summary>
		/// Builds a new drive by copying each settable property, credentials included; copying
		/// DriveType changes nothing visible because its getter recomputes from the copied
		/// DriveTypeId. A null argument throws NullReferenceException.
		/// </summary>
		public static LogicalDrive CopyOfDrive(LogicalDrive logicalDrive)
		{
			return new LogicalDrive()
			{
				Description = logicalDrive.Description,
				DeviceId = logicalDrive.DeviceId,
				DriveType = logicalDrive.DriveType,
				DriveTypeId = logicalDrive.DriveTypeId,
				FileSystem = logicalDrive.FileSystem,
				FreeSpace = logicalDrive.FreeSpace,
				Name = logicalDrive.Name,
				Size = logicalDrive.Size,
				VolumeName = logicalDrive.VolumeName,
				VolumeSerialNumber = logicalDrive.VolumeSerialNumber,
				UncPath = logicalDrive.UncPath,
				UserName = logicalDrive.UserName,
				Password = logicalDrive.Password,
				Domain = logicalDrive.Domain,
				SubFolderPath = logicalDrive.SubFolderPath,
				HostId = logicalDrive.HostId
			};
		}

		/// <summary>
		/// Maps a drive to a local backup location, with SubFolderPath becoming Directory; HostId,
		/// UncPath and the credential properties are not carried over.
		/// </summary>
		public static Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation CopyAsLocalLocation(LogicalDrive logicalDrive)
		{
			Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation localLocation = new Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation();
			((Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation)localLocation).Description = logicalDrive.Description;
			localLocation.DeviceId = logicalDrive.DeviceId;
			localLocation.FileSystem = logicalDrive.FileSystem;
			// Int64.Parse throws FormatException for text such as the initial empty string and
			// ArgumentNullException for null, which Size holds until it is set; "500" becomes 500.
			localLocation.FreeSpace = new long?(Int64.Parse(logicalDrive.FreeSpace));
			localLocation.Name = logicalDrive.Name;
			localLocation.Size = Int64.Parse(logicalDrive.Size);
			localLocation.VolumeName = logicalDrive.VolumeName;
			localLocation.VolumeSerialNumber = logicalDrive.VolumeSerialNumber;
			localLocation.Directory = logicalDrive.SubFolderPath;
			localLocation.DriveTypeId = logicalDrive.DriveTypeId;
			return localLocation;
		}

		/// <summary>
		/// Maps a network share to a backup location, parsing the sizes as the local conversion
		/// does; device, name and volume details are not copied.
		/// </summary>
		public static Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation CopyAsNetworkLocation(LogicalDrive logicalDrive)
		{
			Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation networkLocation = new Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation();
			((Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation)networkLocation).Description = logicalDrive.Description;
			networkLocation.FreeSpace = new long?(Int64.Parse(logicalDrive.FreeSpace));
			networkLocation.Size = Int64.Parse(logicalDrive.Size);
			// Appends the subfolder after one backslash only when it is non-empty: UncPath "\\X\Y"
			// with SubFolderPath "Z" gives "\\X\Y\Z", while an empty or null SubFolderPath leaves
			// "\\X\Y".
			networkLocation.UncPath = string.Concat(logicalDrive.UncPath, (!string.IsNullOrEmpty(logicalDrive.SubFolderPath) ? string.Concat("\\", logicalDrive.SubFolderPath) : ""));
			// Passes an empty string as the first argument and the drive's user name, password and
			// domain as the rest, unchanged and possibly null.
			networkLocation.Credential = new Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential("", logicalDrive.UserName, logicalDrive.Password, logicalDrive.Domain);
			return networkLocation;
		}
	}
}
