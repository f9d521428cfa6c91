/*
 * Holds the whole settings document as private fields that Json.NET maps by their JsonProperty
 * names, and the constructor fills every section with a fresh object so an unloaded instance still
 * serializes as a complete version-2 document. The getters hand out the live section objects and
 * the Update methods swap whole sections in. Local backup locations are kept as a volume serial
 * number plus a directory under the drive root: UpdateBackupSettings splits an incoming path into
 * these two parts, and GetBackupSettings rebuilds the path from whichever drive currently reports
 * that volume.
 */
using System;
using System.IO;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Providers.Config
{
	public class ConfigFile : IConfigFile
	{
		[JsonProperty(PropertyName = "Version")]
		private int version;

		[JsonProperty(PropertyName = "EmailNotifs")]
		private EmailNotifs emailNotifs;

		/// <summary>
		/// Public, unlike the other sections, because ConfigProvider reads and replaces it directly
		/// while loading.
		/// </summary>
		[JsonProperty(PropertyName = "BackupSettings")]
		public BackupSettings backupSettings;

		[JsonProperty(PropertyName = "ProtectedDisks")]
		private ProtectedDisks protectedDisks;

		[JsonProperty(PropertyName = "SchedulerSettings")]
		private SchedulerSettings schedulerSettings;

		[JsonProperty(PropertyName = "LicenseInformation")]
		private LicenseInformation licenseInformation;

		[JsonProperty(PropertyName = "SystemSettings")]
		private SystemSettings systemSettings;

		[JsonProperty(PropertyName = "CmcSettings")]
		private CmcSettings cmcSettings;

		public ConfigFile()
		{
			// Matches the value UpdateSettingsVersion stamps, so a new instance counts as already
			// upgraded.
			version = 2;
			emailNotifs = new EmailNotifs();
			backupSettings = new BackupSettings();
			protectedDisks = new ProtectedDisks();
			systemSettings = new SystemSettings();
			schedulerSettings = new SchedulerSettings();
			licenseInformation = new LicenseInformation();
			cmcSettings = new CmcSettings();
		}

		public int GetSettingsVersion()
		{
			return version;
		}

		public void UpdateSettingsVersion()
		{
			version = 2;
		}

		public LicenseInformation GetLicenseInformation()
		{
			return licenseInformation;
		}

		public SystemSettings GetSystemSettings()
		{
			return systemSettings;
		}

		public CmcSettings GetCmcSettings()
		{
			return cmcSettings;
		}

		public EmailNotifs GetNotifSettings()
		{
			return emailNotifs;
		}

		public MailboxSettings GetMailboxSettings()
		{
			return emailNotifs.MailboxSettings;
		}

		public BackupSettings GetBackupSettings()
		{
			// Settings that carry only a Path get their VolumeId and Directory filled in here on
			// first read; this getter changes the stored object, not a copy.
			if (string.IsNullOrEmpty(backupSettings.BackupLocationDetails.VolumeId))
			{
				if (backupSettings.BackupLocationDetails.LocationType == LocationType.Local)
				{
					GetVolumeIdAndDirectoryFromFullPath(backupSettings.BackupLocationDetails.Path, out var volumeId, out var directory);
					backupSettings.BackupLocationDetails.VolumeId = volumeId;
					backupSettings.BackupLocationDetails.Directory = directory;
				}
			}
			// The path is rebuilt from the device id of the drive found for the stored volume.
			// When no drive matches, the stored path is left as it was.
			if (backupSettings.BackupLocationDetails.LocationType == LocationType.Local && !string.IsNullOrEmpty(backupSettings.BackupLocationDetails.Path) && !string.IsNullOrEmpty(backupSettings.BackupLocationDetails.VolumeId))
			{
				LogicalDrive singleDrive = Utilities.GetSingleDrive(backupSettings.BackupLocationDetails.VolumeId, true);
				if (singleDrive != null)
				{
					string deviceId = singleDrive.DeviceId;
					backupSettings.BackupLocationDetails.Path = backupSettings.BackupLocationDetails.GetCombinedFullPath(deviceId);
				}
			}
			return backupSettings;
		}

		public SchedulerSettings GetSchedulerSettings()
		{
			return schedulerSettings;
		}

		public ProtectedDisks GetProtectedDisks()
		{
			return protectedDisks;
		}

		public void UpdateLicenseInformation(LicenseInformation licenseInformation)
		{
			this.licenseInformation = licenseInformation;
		}

		public void UpdateProtectedDisks(ProtectedDisks protectedDisks)
		{
			this.protectedDisks = protectedDisks;
		}

		public void UpdateSystemSettings(SystemSettings systemSettings)
		{
			this.systemSettings = systemSettings;
		}

		public void UpdateCmcSettings(CmcSettings cmcSettings)
		{
			this.cmcSettings = cmcSettings;
		}

		public void UpdateNotifSettings(EmailNotifs emailNotifs)
		{
			this.emailNotifs = emailNotifs;
		}

		public void UpdateSchedulerSettings(SchedulerSettings schedulerSettings)
		{
			this.schedulerSettings = schedulerSettings;
		}

		public void UpdateBackupSettings(BackupSettings backupSettings)
		{
			// Captured before the swap so the retention time already held survives and the
			// caller's value is overwritten.
			string retentionTime = this.backupSettings.RetentionTime;
			if (backupSettings.BackupLocationDetails.LocationType == LocationType.Local)
			{
				GetVolumeIdAndDirectoryFromFullPath(backupSettings.BackupLocationDetails.Path, out var volumeId, out var directory);
				// The volume id stays "" when no drive matches the path root. The method then
				// throws before any field of this instance changes, so the current settings stay
				// in place.
				if (string.IsNullOrEmpty(volumeId))
				{
					throw new DriveNotFoundException();
				}
				backupSettings.BackupLocationDetails.VolumeId = volumeId;
				backupSettings.BackupLocationDetails.Directory = directory;
			}
			// A null incoming password counts as "not supplied", so the stored password is carried
			// over instead of being cleared.
			if (backupSettings.AosSettings.AosLocationDetails.Password.IsNull())
			{
				backupSettings.AosSettings.AosLocationDetails.Password = this.backupSettings.AosSettings.AosLocationDetails.Password;
			}
			if (string.IsNullOrEmpty(backupSettings.AosSettings.AosLocationDetails.AosInstallationId))
			{
				backupSettings.AosSettings.AosLocationDetails.AosInstallationId = this.backupSettings.AosSettings.AosLocationDetails.AosInstallationId;
			}
			// The caller's object itself becomes the stored section, so later changes the caller
			// makes to it also show up here.
			this.backupSettings = backupSettings;
			this.backupSettings.RetentionTime = retentionTime;
		}

		public override string ToString()
		{
			// Uses Json.NET's default serializer, not the LowercaseJsonSerializer that
			// ConfigProvider uses to write the file.
			return JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Example: "D:\Backups\Daily" has root "D:\", so "D:" is used to look up the drive, the
		/// volume id is its serial number, and the directory is "Backups\Daily".
		/// </summary>
		private void GetVolumeIdAndDirectoryFromFullPath(string fullPath, out string volumeId, out string directory)
		{
			volumeId = "";
			string pathRoot = Path.GetPathRoot(fullPath);
			LogicalDrive singleDrive = Utilities.GetSingleDrive(pathRoot.Replace("\\", string.Empty), updateLegacyPaths: false);
			if (singleDrive != null)
			{
				volumeId = singleDrive.VolumeSerialNumber;
			}
			directory = fullPath.Replace(pathRoot, string.Empty);
		}
	}
}
