/*
 * Describes a full restore request on top of RestorableBaseBrief, with target settings for each
 * restore type and a validity check that inspects only the settings the chosen type needs.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestoreDetailsBrief : RestorableBaseBrief
	{
		public bool RestoreToZip { get; set; }

		public RestoreType RestoreType { get; set; }

		public HostDetailsBrief HostDetails { get; set; }

		public VirtualMachineSettingsBrief VirtualMachineSettings { get; set; }

		public RestoreDrivesBrief RestoreDrives { get; set; }

		public List<string> FileIdsToRestore { get; set; }

		public LocationBrief RestoreLocation { get; set; }

		public bool IsValid()
		{
			switch (this.RestoreType)
			{
				// The null checks come first, so the IsValid calls on the host and VM settings are
				// never made on a null object.
				case RestoreType.VirtualMachine:
					return this.VirtualMachineSettings != null
						&& this.HostDetails != null
						&& this.HostDetails.IsValid()
						&& this.VirtualMachineSettings.IsValid();
				case RestoreType.VHD:
					// BackupLocation is read without a null check, so a VHD request must carry
					// one; a Server location needs no restore drives.
					if (this.BackupLocation.LocationType == LocationType.Server)
					{
						return true;
					}
					else
					{
						return this.RestoreDrives != null
							&& this.RestoreDrives.IsValid();
					}
				// Any other restore type is rejected. RestoreToZip, FileIdsToRestore and
				// RestoreLocation are never checked here.
				default:
					return false;
			}
		}
	}
}
