/*
 * Pairs a physical server license key with a MyMspCustomerId.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class PhysicalServerLicenseBrief
	{
		public string Key { get; set; }

		public string MyMspCustomerId { get; set; }
	}
}
