/*
 * Builds brief backup-location DTOs from local backup locations and tags every one as Local; the
 * list overload runs the single-item Map over each entry in order.
 */
using System.Collections.Generic;
using System.Linq;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.MspClient.Mappers
{
	public static class LannotoDriveMapper
	{
		public static BackupLocationBrief Map(LocalBackupLocation localBackupLocation)
		{
			// ConnectedToHostId falls back to null when no host is attached, and LocationPath is
			// taken from the location's ToString.
			return new BackupLocationBrief
			{
				Id = localBackupLocation.ID,
				LocationType = BackupLocationType.Local,
				ConnectedToHostId = localBackupLocation.ConnectedToHost != null
					? localBackupLocation.ConnectedToHost.ID
					: null,
				VolumeName = localBackupLocation.VolumeName,
				VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
				FileSystemType = localBackupLocation.FileSystem,
				Size = localBackupLocation.Size,
				FreeSpace = localBackupLocation.FreeSpace,
				LocationPath = localBackupLocation.ToString()
			};
		}

		public static List<BackupLocationBrief> Map(List<LocalBackupLocation> localBackupLocations)
		{
			// A null list throws from Select.
			return localBackupLocations.Select(Map).ToList();
		}
	}
}
