/*
 * Groups the source of a restore, namely the backup location, the endpoint details and the chosen
 * version; RestoreDetailsBrief builds on it.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestorableBaseBrief
	{
		public LocationBrief BackupLocation { get; set; }

		public RestorableEndpointDetailsBrief RestorableEndpointDetails { get; set; }

		public RestoreVersionBrief RestoreVersion { get; set; }
	}
}
