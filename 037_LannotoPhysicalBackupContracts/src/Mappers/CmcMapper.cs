/*
 * Builds a CmcRegistrationStatusBrief from MSP details and a connection state, as an extension
 * method on the details, with no checks on either argument.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;

namespace Lannoto.PhysicalBackup.Contracts.Mappers
{
    public static class CmcMapper
    {
        public static CmcRegistrationStatusBrief ToCmcRegistrationStatus(this PhysicalServerMspDetailsBrief physicalServerMspDetailsBrief, CmcConnectionState cmcConnectionState)
        {
            return new CmcRegistrationStatusBrief()
            {
                CmcConnectionState = cmcConnectionState,
                MspDetails = physicalServerMspDetailsBrief
            };
        }
    }
}
