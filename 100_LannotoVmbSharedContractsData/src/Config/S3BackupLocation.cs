using Lannoto.Store.Contracts;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
	[DataContract]
	public class S3BackupLocation : BackupLocation
	{
		public S3BackupLocation()
		{
			// Region is used to build the service URL for the provider types that are not looked
			// up from the bucket.
			LocationType = LocationType.S3;
		}

		[DataMember]
		public S3BackupLocationType S3Type { get; set; }

		[DataMember]
		public S3AccountCredential Credential { get; set; }

		[DataMember]
		public string Region { get; set; }

		[DataMember]
		public string BucketName { get; set; }

		public override string ToString()
		{
			return BucketName;
		}

		/// <summary>
		/// Always false for S3 locations.
		/// </summary>
		public override bool IsLannotoShared()
		{
			// An S3 bucket cannot be mounted like a network share, so Lannoto will never use it.
			return false;
		}
	}
}
