/*
 * Reports one month's stored size against the original size for one backup location, identified by
 * Guid, description and location type.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class EndpointStorageStatisticBrief
	{
		public Guid LocationId { get; set; }
		public string LocationDescription { get; set; }
		public int Month { get; set; }
		public int Year { get; set; }
		public long ActualSize { get; set; }
		public long OriginalSize { get; set; }
		public BackupLocationTypeBrief LocationType { get; set; }
	}
}
