/*
 * Reports free and total drive space for one physical server location, for raising low-space
 * alerts.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class PhysicalServerFreeSpaceAlertBrief
	{
		public long FreeDriveSpace { get; set; }

		public long TotalDriveSpace { get; set; }

		public string LocationId { get; set; }

		public string LocationName { get; set; }
	}
}
