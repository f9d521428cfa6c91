/*
 * Defines serializable backup-location contracts that share a LocationType from BaseLocation, and
 * each constructor shown sets it to Cloud. AzureLocationDetails turns a connection string and
 * location id into a Windows-agent cloud location. AzureSasLocationDetails does the same from
 * per-resource SAS tokens.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Locations;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	/// <summary>
	/// KnownType lets DataContractSerializer read and write these derived types where a member is
	/// declared as BaseLocation.
	/// </summary>
	[DataContract, KnownType(typeof(AzureBackupLocation)), KnownType(typeof(AzureSasLocationDetails)), KnownType(typeof(LocationDetails))]
	public abstract class BaseLocation
	{
		[DataMember]
		public LocationType LocationType { get; set; }
	}

	[DataContract]
	public class AzureBackupLocation : BaseLocation
	{
		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string EntityId { get; set; }
		[DataMember]
		public string ConnectionString { get; set; }
		[DataMember]
		public bool Deleted { get; set; }

		public AzureBackupLocation()
		{
			LocationType = LocationType.Cloud;
		}
	}

	public class AzureLocationDetails : BaseLocation
	{
		public string BackupLocationId { get; set; }
		public string ConnectionString { get; set; }

		public AzureLocationDetails()
		{
			LocationType = LocationType.Cloud;
		}

		public CloudLocationDetails ToWindowsAgentCloudLocation()
		{
			return new AzureLocation(ConnectionString, BackupLocationId);
		}
	}

	public class AzureSasLocationDetails: BaseLocation
	{
		public System.Collections.Generic.Dictionary<RealmResource, string> Tokens { get; set; }

		public AzureSasLocationDetails()
		{
			LocationType = LocationType.Cloud;
		}

		public AzureSasLocationDetails(System.Collections.Generic.IDictionary<RealmResource, string> tokens)
		{
			// The cast needs the runtime object to be a Dictionary<RealmResource, string>, and any
			// other IDictionary throws InvalidCastException. The caller's dictionary is stored by
			// reference, not copied.
			Tokens = (System.Collections.Generic.Dictionary<RealmResource, string>)tokens;
			LocationType = LocationType.Cloud;
		}
		public AzureSasLocationDetails(System.Collections.Generic.Dictionary<RealmResource, string> tokens)
		{
			Tokens = tokens;
			LocationType = LocationType.Cloud;
		}

		public CloudLocationDetails ToWindowsAgentCloudLocation()
		{
			return new AzureSasLocation(Tokens);
		}
	}
}
