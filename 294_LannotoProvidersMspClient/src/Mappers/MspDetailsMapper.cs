/*
 * Builds an MspDetails result from agent API entity records, copying the requested, parent and
 * child entities field by field into EntityDetails and passing the managed flag through.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.MspClient;
using WelleRix.Contracts.Dto.AgentApi.Entity;


namespace Lannoto.Providers.MspClient.Mappers
{
	public static class MspDetailsMapper
	{
		public static Contracts.Data.MspClient.MspDetails AgentMspDetails(bool managedByVellaRel, AgentEntityDetails entity, List<AgentEntityDetails> childEntities, AgentEntityDetails parentEntity)
		{
			return new Contracts.Data.MspClient.MspDetails
			{
				RequestedEntityDetails = EntityDetails(entity),
				ParentEntityDetails = EntityDetails(parentEntity),
				ChildEntitiesDetails = EntityDetails(childEntities),
				ManagedByVellaRel = managedByVellaRel
			};
		}

		private static EntityDetails EntityDetails(AgentEntityDetails entity)
		{
			if (entity == null)
			{
				// A null entity, such as an absent parent, maps to null rather than to an empty
				// record.
				return null;
			}

			return new EntityDetails
			{
				Id = entity.Id,
				Name = entity.Name,
				DisplayName = entity.DisplayName,
				EntityTypeCode = entity.EntityTypeCode,
				ParentEntityId = entity.ParentEntityId
			};
		}

		private static List<EntityDetails> EntityDetails(List<AgentEntityDetails> entities)
		{
			// childEntities must not be null, since Select throws on a null source; a null element
			// becomes a null entry.
			return entities.Select(EntityDetails).ToList();
		}
	}
}
