/*
 * Data-contract record carrying a realm identifier as a string.
 */
using System.Runtime.Serialization;

namespace RenvaNor.Contracts.CloudStorage.Data
{
	[DataContract]
	public class CloudRealmDetails
	{
		[DataMember]
		public string RealmId { get; set; }
	}
}
