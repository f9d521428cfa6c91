/*
 * Pairs a target location with the drives to restore and checks that both are usable.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestoreDrivesBrief
	{
		public LocationBrief Location { get; set; }

		public List<RestorableDiskResultBrief> RestoreDrives { get; set; }

		public bool IsValid()
		{
			// Location must pass LocationBrief.IsValid, and there must be at least one drive; an
			// empty list fails just as null does.
			return this.Location != null &&
				this.Location.IsValid() &&
				this.RestoreDrives != null &&
				this.RestoreDrives.Count > 0;
		}
	}
}
