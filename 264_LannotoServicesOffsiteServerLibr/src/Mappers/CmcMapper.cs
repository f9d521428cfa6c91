/*
 * Flattens a client status object into a status brief, copying entity details only when they are
 * present.
 */
using Lannoto.Contracts.Data.MspClient;
using Dto = Lannoto.Contracts.OffsiteServer.Service.Data.Dto;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class CmcMapper
    {
        public static Dto.CmcStatusBrief ToCmcStatus(this MspStatus mspStatus)
        {
            var cmcStatus = new Dto.CmcStatusBrief
            {
                ConnectionStatus = (int)mspStatus.ConnectionStatus,
                DisconnectedReason = (int)mspStatus.DisconnectedReason,
                MinutesToReconnect = mspStatus.MinutesToReconnect
            };

            // When either MspDetails or its RequestedEntityDetails is null, the brief carries only
            // the connection fields and the entity fields keep their defaults.
            if (mspStatus.MspDetails?.RequestedEntityDetails == null)
            {
                return cmcStatus;
            }
            cmcStatus.DisplayName = mspStatus.MspDetails.RequestedEntityDetails.DisplayName;
            cmcStatus.EntityId = mspStatus.MspDetails.RequestedEntityDetails.Id;
            cmcStatus.DefaultContactEmail = mspStatus.MspDetails.RequestedEntityDetails.DefaultContactEmail;
            cmcStatus.EntityTypeCode = mspStatus.MspDetails.RequestedEntityDetails.EntityTypeCode;
            cmcStatus.Name = mspStatus.MspDetails.RequestedEntityDetails.Name;

            return cmcStatus;
        }
    }
}
