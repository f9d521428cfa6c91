/*
 * Checks that a local backup location's disk is present and that its directory exists. Along the
 * way it records the drive's device ID on the location.
 */
namespace Lannoto.Providers.DriveManagement
{
	using System;
	using System.IO;
	using Lannoto.Common.Tracing;
	using Lannoto.Contracts.Data.Exceptions;
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Vmb.SharedContracts.Data.Config;

	public class LocalBackupLocationPreparer : IBackupLocationPreparer
	{

		private IDriveProvider driveProvider;

		public LocalBackupLocationPreparer(IDriveProvider driveProvider)
		{
			this.driveProvider = driveProvider;
		}

		public void Prepare(BackupLocation backupLocation)
		{
			// Only local locations are accepted; any other type, or null, throws
			// ArgumentException.
			var localBackupLocation = backupLocation as LocalBackupLocation
				?? throw new ArgumentException("Backup location is not of type local");

			// The true argument makes the lookup treat the value as a volume serial number, not a
			// drive letter.
			var drive = this.driveProvider.GetSingleDrive(localBackupLocation.VolumeSerialNumber, true);

			if (drive == null)
			{
				Tracer.Warn($"Disk Volume Serial Number {localBackupLocation.VolumeSerialNumber} was not found. " +
					"Location could not be prepared.", this, "Prepare");
				throw new Exception("ALTERR_LOCATIONPROVIDER_010");
			}

			Tracer.Info($"Disk Volume Serial Number {localBackupLocation.VolumeSerialNumber}", this, "Prepare");
			// The location is changed before the directory check, so its device ID is updated even
			// when preparation then fails.
			localBackupLocation.SetDeviceId(drive.DeviceId);

			// The location's ToString result is used as the directory path to check.
			if (!Directory.Exists(localBackupLocation.ToString()))
			{
				Tracer.Warn($"Backup location directory does not exist: {localBackupLocation}. Location could not be prepared", this, "Prepare");
				throw new DirectoryNotFoundException("ALTERR_LOCATIONPROVIDER_011");
			}
		}
	}
}
