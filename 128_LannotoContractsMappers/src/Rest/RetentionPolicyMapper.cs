/*
 * Extension methods that convert retention policies between the configuration model, the REST DTO
 * and a string-based RetentionPolicyData input. The DTO carries the GFS archival policy as an int,
 * so the two directions cast it back and forth. The string input is parsed field by field, with
 * fallback counts for blank GFS fields.
 */
namespace Lannoto.Contracts.Mappers.Rest
{
    using System.Collections.Generic;
    using System.Linq;
    using Lannoto.Contracts.Data.Rest;
    using Lannoto.Vmb.SharedContracts.Data.Cdp;
    using Config = Data.Config;
    using Dto = Dto.Rest;
    using Rest = Data.Rest;

    public static class RetentionPolicyMapper
    {
        /// <summary>
        /// GfsArchivalPolicy becomes its underlying int value.
        /// </summary>
        public static Dto.RetentionPolicy ToRestRetentionPolicy(this Config.RetentionPolicy retentionPolicy)
        {
            return new Dto.RetentionPolicy()
                       {
                           Id = retentionPolicy.Id,
                           IsPrimary = retentionPolicy.IsPrimary,
                           RetentionDays = retentionPolicy.RetentionDays,
                           GfsArchivalPolicy = (int)retentionPolicy.GfsArchivalPolicy,
                           GfsArchiveWeekly = retentionPolicy.GfsArchiveWeekly,
                           GfsArchiveMonthly = retentionPolicy.GfsArchiveMonthly,
                           GfsArchiveYearly = retentionPolicy.GfsArchiveYearly,
                           CanDelete = retentionPolicy.CanDelete,
                           IsDefault = retentionPolicy.IsDefault,
                           IsImmutable = retentionPolicy.IsImmutable
                       };
        }

        public static List<Dto.RetentionPolicy> ToRestRetentionPolicyList(this List<Config.RetentionPolicy> retentionPolicyList)
        {
            List<Dto.RetentionPolicy> retentionPolicyDto = new List<Dto.RetentionPolicy>();
            // Produces a new list sorted ascending by RetentionDays, and the input list keeps its
            // order. OrderBy is a stable sort, so policies with equal days stay in their input
            // order.
            retentionPolicyDto.AddRange(retentionPolicyList.OrderBy(x => x.RetentionDays).Select(policy => policy.ToRestRetentionPolicy()));
            return retentionPolicyDto;
        }

        public static Config.RetentionPolicy ToAgentRetentionPolicy(this Dto.RetentionPolicy restRetentionPolicy)
        {
            return new Config.RetentionPolicy()
                       {
                           IsPrimary = restRetentionPolicy.IsPrimary,
                           RetentionDays = restRetentionPolicy.RetentionDays,
                           GfsArchivalPolicy = (GfsArchivalPolicy)restRetentionPolicy.GfsArchivalPolicy,
                           GfsArchiveWeekly = restRetentionPolicy.GfsArchiveWeekly,
                           GfsArchiveMonthly = restRetentionPolicy.GfsArchiveMonthly,
                           GfsArchiveYearly = restRetentionPolicy.GfsArchiveYearly,
                           CanDelete = restRetentionPolicy.CanDelete,
                           Id = restRetentionPolicy.Id,
                           IsDefault = restRetentionPolicy.IsDefault,
                           IsImmutable = restRetentionPolicy.IsImmutable
                       };
        }

        /// <summary>
        /// Builds a policy from text fields. RetentionDays and any non-blank GFS count must be
        /// numeric, because int.Parse throws otherwise. Blank GFS counts default to 12 weekly, 12
        /// monthly and 2 yearly. CanDelete is always true, and Id, IsDefault and IsImmutable are
        /// left as a new policy sets them.
        /// </summary>
        public static Config.RetentionPolicy ToAgentRetentionPolicy(this RetentionPolicyData retentionPolicyData)
        {
            return new Config.RetentionPolicy()
                       {
                           IsPrimary = retentionPolicyData.IsPrimary,
                           RetentionDays = int.Parse(retentionPolicyData.RetentionDays),
                           GfsArchivalPolicy = Helpers.Utilities.ToEnum<GfsArchivalPolicy>(retentionPolicyData.GfsArchivalPolicy),
                           GfsArchiveWeekly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveWeekly) ? 12 : int.Parse(retentionPolicyData.GfsArchiveWeekly),
                           GfsArchiveMonthly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveMonthly) ? 12 : int.Parse(retentionPolicyData.GfsArchiveMonthly),
                           GfsArchiveYearly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveYearly) ? 2 : int.Parse(retentionPolicyData.GfsArchiveYearly),
                           CanDelete = true
                       };
        }
    }
}
