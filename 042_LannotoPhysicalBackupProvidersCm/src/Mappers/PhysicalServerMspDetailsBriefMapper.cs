/*
 * Shrinks cloud PhysicalServerMspDetails to their brief API form. MspDetails and each entry of
 * Customers pass through the same private converter, which keeps display name, type code, id and
 * name.
 */
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.PhysicalServerApi;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerMspDetailsBriefMapper
    {
        /// <summary>
        /// Converts from Cloud PhysicalServerMspDetails to PhysicalServerMspDetailsBrief
        /// </summary>
        /// <param name="physicalServerMspDetails">Cloud PhysicalServerMspDetails</param>
        /// <returns>PhysicalServerMspDetailsBrief</returns>
        public static PhysicalServerMspDetailsBrief ToPhysicalServerMspDetailsBrief(this PhysicalServerMspDetails physicalServerMspDetails)
        {
            if (physicalServerMspDetails == null)
            {
                return null;
            }

            return new PhysicalServerMspDetailsBrief()
            {
                Customers = physicalServerMspDetails.Customers?.Select(ToEntityDetailsBrief).ToList(),
                MspDetails = ToEntityDetailsBrief(physicalServerMspDetails.MspDetails)
            };
        }

        /// <summary>
        /// This private converter is used both as a method group in Select and as a direct call for
        /// MspDetails.
        /// </summary>
        private static EntityDetailsBrief ToEntityDetailsBrief(this EntityDetails entityDetails)
        {
            if (entityDetails == null)
            {
                return null;
            }

            return new EntityDetailsBrief()
            {
                DisplayName = entityDetails.DisplayName,
                EntityTypeCode = entityDetails.EntityTypeCode,
                Id = entityDetails.Id,
                Name = entityDetails.Name
            };
        }
    }
}
