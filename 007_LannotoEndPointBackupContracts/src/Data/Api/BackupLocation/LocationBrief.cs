/*
 * Describes a backup or restore location with fields grouped by location kind, and checks that the
 * required fields for its kind are filled.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class LocationBrief
	{
		/* Azure specific*/
		public string ConnectionString { get; set; }
		public string Directory { get; set; }

		/* Physical specific */
		public string VolumeId { get; set; }
		public string Path { get; set; }

		/* Common fields */
		public LocationType LocationType { get; set; }
		public string Domain { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public bool Configured { get; set; }

		// EPM
		public int ControlPort { get; set; }
		public int TransmitPort { get; set; }

		public bool IsValid()
		{
			// Every type except Physical needs both Username and Password, so a Server location
			// with an empty Password fails here.
			if (this.LocationType != LocationType.Physical &&
				(string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password)))
			{
				return false;
			}
			// Every location type needs a non-empty Path, Physical included.
			if (string.IsNullOrEmpty(Path))
			{
				return false;
			}
			return true;
		}
	}
}
