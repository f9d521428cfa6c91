/*
 * Serializable status of a backup location (availability, space and when it was last checked),
 * with the local, network, server, S3 and cloud subtypes registered as known types so that derived
 * instances serialize through this base type.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.LocationManagement
{
	[DataContract]
	[KnownType(typeof(LocalLocationStatus))]
	[KnownType(typeof(NetworkLocationStatus))]
	[KnownType(typeof(ServerLocationStatus))]
	[KnownType(typeof(S3LocationStatus))]
	[KnownType(typeof(CloudLocationStatus))]
	public class BackupLocationStatus
	{
		[DataMember]
		public DateTime? StatusCheckedTimestamp { get; set; }
		[DataMember]
		public BackupLocationAvailablityStatus BackupLocationAvailablity { get; set; }
		[DataMember]
		public Exception ServerException { get; set; }
		[DataMember]
		public string KbArticleUrl { get; set; }
		/// <summary>
		/// Space values stay null until something assigns them.
		/// </summary>
		[DataMember]
		public long? TotalSpace { get; set; }
		[DataMember]
		public long? FreeSpace { get; set; }
		[DataMember]
		public string EndPointUrl { get; set; }

		public BackupLocationStatus()
		{
			// Every new status starts as Unknown until a check sets its availability.
			BackupLocationAvailablity = BackupLocationAvailablityStatus.Unknown;
		}
	}
}
