/*
 * Converts offsite-server MSP details into the Lannoto client MspDetails. The parent entity
 * becomes RequestedEntityDetails, and each child is copied with its ParentEntityId.
 * OffsiteServerAddress is not carried over. A null entity maps to null, while a null child list
 * throws at ConvertAll.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using AosEntityDetails = Lannoto.Contracts.Data.MspClient.EntityDetails;
using MspDetails = Lannoto.Contracts.Data.MspClient.MspDetails;
using MspEntityDetails = Lannoto.Contracts.OffsiteServer.Data.AosMspClient.AosEntityDetails;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    public static class MspDetailsMapper
    {
        /// <summary>
        /// ParentEntityDetails is renamed to RequestedEntityDetails; both parts go through the
        /// EntityDetails overloads below.
        /// </summary>
        public static MspDetails ToMspDetails(this AosMspDetails aosMspDetails)
        {
            return new MspDetails
            {
                RequestedEntityDetails = aosMspDetails.ParentEntityDetails.EntityDetails(),
                ChildEntitiesDetails = aosMspDetails.ChildEntitiesDetails.EntityDetails()
            };
        }

        /// <summary>
        /// Unlike the reverse mapper, this one also copies ParentEntityId, so the hierarchy between
        /// entities survives the conversion.
        /// </summary>
        public static AosEntityDetails EntityDetails(this MspEntityDetails entity)
        {
            if (entity == null)
                return null;
            return new AosEntityDetails
            {
                Id = entity.Id,
                Name = entity.Name,
                DisplayName = entity.DisplayName,
                EntityTypeCode = entity.EntityTypeCode,
                ParentEntityId = entity.ParentEntityId,
            };
        }

        /// <summary>
        /// Order and length are kept; null entries pass through as null.
        /// </summary>
        public static List<AosEntityDetails> EntityDetails(this List<MspEntityDetails> entities)
        {
            return entities
                .ConvertAll(EntityDetails)
                .ToList();
        }
    }
}
