/*
 * Asks the offsite server for restore details of one entity type, optionally limited to listed
 * entities or to configured ones.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Obs.SharedContracts.Service.Data.PostArguments
{
	[DataContract]
	public class RestoreDetailsRequest
	{
		public RestoreDetailsRequest()
		{

		}
		public RestoreDetailsRequest(
			EntityIdentifier.EntityTypes entityType,
			EntityIdentifier[] onlyForEntities)
		{
			EntityType = entityType;
			OnlyForEntities = onlyForEntities;
		}

		/// <summary>
		/// Takes the entity type from the entity and wraps the entity in a one-element array. A
		/// null entity throws here.
		/// </summary>
		public RestoreDetailsRequest(EntityIdentifier onlyForEntity)
			: this(onlyForEntity.EntityType, new[] { onlyForEntity }) { }

		[DataMember]
		public EntityIdentifier.EntityTypes EntityType { get; set; }

		[DataMember]
		public EntityIdentifier[] OnlyForEntities { get; set; } // Optional

		[DataMember]
		public bool ConfiguredEntitiesOnly { get; set; }
	}
}
