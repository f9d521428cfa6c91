/*
 * Holds three endpoint tallies: total, connected and needing update.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class EndpointCounts
	{
		public int Total { get; set; }
		public int Connected { get; set; }
		public int NeedsUpdate { get; set; }
	}
}
