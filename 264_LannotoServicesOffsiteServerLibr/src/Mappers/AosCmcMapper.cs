/*
 * Converts the AOS MSP, entity and account records into the brief DTOs used for CMC migration.
 * ToMspDetailsBrief maps the parent entity and the child list through the two ToEntityDetailsBrief
 * overloads. ToMigrationBrief pairs an already built MspDetailsBrief with the mapped user
 * accounts.
 */
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.AosMspClient;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class AosCmcMapper
    {
        /// <summary>
        /// The parent entity becomes EntityDetails and the child list becomes CustomerDetails,
        /// which is sorted by display name. The offsite server address is copied as is.
        /// </summary>
        public static MspDetailsBrief ToMspDetailsBrief(this AosMspDetails aosMspDetails)
        {
            return new MspDetailsBrief()
            {
                EntityDetails = ToEntityDetailsBrief(aosMspDetails.ParentEntityDetails),
                CustomerDetails = ToEntityDetailsBrief(aosMspDetails.ChildEntitiesDetails),
                OffsiteServerAddress = aosMspDetails.OffsiteServerAddress,
            };
        }

        public static EntityDetailsBrief ToEntityDetailsBrief(this AosEntityDetails aosEntityDetails)
        {
            // A missing entity maps to null instead of throwing, so an absent parent gives a null
            // EntityDetails.
            if (aosEntityDetails == null)
            {
                return null;
            }

            return new EntityDetailsBrief()
            {
                EntityTypeCode = aosEntityDetails.EntityTypeCode,
                Id = aosEntityDetails.Id,
                Name = aosEntityDetails.Name,
                DisplayName = aosEntityDetails.DisplayName
            };
        }

        public static List<EntityDetailsBrief> ToEntityDetailsBrief (this List<AosEntityDetails> aosEntityDetails)
        {
            // Each element goes through the single-entity overload, then the results are ordered
            // by DisplayName. For example, children named "b" and "a" come back as "a", "b".
            return aosEntityDetails.Select(ToEntityDetailsBrief).OrderBy(x => x.DisplayName).ToList<EntityDetailsBrief>();
        }

        public static CmcMigrationBrief ToMigrationBrief(this MspDetailsBrief mspDetails,
            List<UserAccount> accounts)
        {
            // Each account is passed through UserAccountMapper.MapAccount, keeping the input
            // order.
            var mappedAccounts = accounts.Select(UserAccountMapper.MapAccount).ToList();
            return new CmcMigrationBrief()
            {
                MspDetails = mspDetails,
                Accounts = mappedAccounts
            };
        }
    }
}
