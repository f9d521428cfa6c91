/*
 * Builds the offsite-server MSP details from a parent entity, its customer entities and the
 * offsite server address. Each entity's type code, Id, Name and DisplayName are copied. A null
 * entity becomes null, but a null customer list throws at ConvertAll.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using WelleRix.Contracts.Dto.Api;
using MspDetails = Lannoto.Contracts.OffsiteServer.Data.AosMspClient.AosMspDetails;
using MspEntityDetails = Lannoto.Contracts.OffsiteServer.Data.AosMspClient.AosEntityDetails;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class AosMspDetailsMapper
    {
        /// <summary>
        /// The parent may be null and comes out as a null ParentEntityDetails; custumers must be a
        /// list, though it may hold nulls.
        /// </summary>
        public static MspDetails ToAosMspDetails(this EntityDetails mspDetails, List<EntityDetails> custumers, string offsiteServerAddress)
        {
            return new MspDetails
            {
                ParentEntityDetails = mspDetails.ToAosEntityDetails(),
                ChildEntitiesDetails = custumers.ToAosEntityDetails(),
                OffsiteServerAddress = offsiteServerAddress
            };
        }

        /// <summary>
        /// Null in gives null out, so a missing parent or a null list element passes through as
        /// null rather than failing.
        /// </summary>
        public static MspEntityDetails ToAosEntityDetails(this EntityDetails entity)
        {
            if (entity == null)
                return null;
            return new MspEntityDetails
            {
                EntityTypeCode = entity.EntityTypeCode,
                Id = entity.Id,
                Name = entity.Name,
                DisplayName = entity.DisplayName
            };
        }

        /// <summary>
        /// The list keeps its order and length; null elements stay null through the single-entity
        /// overload.
        /// </summary>
        public static List<MspEntityDetails> ToAosEntityDetails(this List<EntityDetails> entities)
        {
            return entities
                .ConvertAll(ToAosEntityDetails)
                .ToList();
        }
    }
}
