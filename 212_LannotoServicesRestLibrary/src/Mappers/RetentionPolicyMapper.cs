/*
 * Extension methods that convert retention policies between the REST DTO, the agent config type
 * and the posted RetentionPolicyData form. The DTO-to-agent and agent-to-DTO conversions copy the
 * same ten fields. On the REST side GfsArchivalPolicy is held as an int and is cast to or from the
 * enum. The form conversion parses text fields and fills defaults, and the list conversion sorts
 * before mapping each item.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Services.Rest.Library.Interface.POST;
using Lannoto.Services.Rest.Library.Helpers;

namespace Lannoto.Services.Rest.Library.Mappers
{
    using Rest = Lannoto.Services.Rest.Library.Interface.DTO;
    using Agent = Lannoto.Contracts.Data.Config;

    public static class RetentionPolicyMapper
    {
        /// <summary>
        /// GfsArchivalPolicy becomes its underlying integer, which ToAgentRetentionPolicy casts
        /// back, so the number round-trips unchanged.
        /// </summary>
        public static Rest.RetentionPolicy ToRestRetentionPolicy(this Agent.RetentionPolicy retentionPolicy)
        {
            var restRetentionPolicy = new Rest.RetentionPolicy()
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

            return restRetentionPolicy;
        }

        public static List<Rest.RetentionPolicy> ToRestRetentionPolicyList(this List<Agent.RetentionPolicy> retentionPolicyList)
        {
            var restList = new List<Rest.RetentionPolicy>();
            // Policies come out sorted by RetentionDays in ascending order, so input days 30, 7
            // and 90 become 7, 30, 90. OrderBy is stable, so policies with equal days keep their
            // input order. A null list throws.
            restList.AddRange(retentionPolicyList.OrderBy(x => x.RetentionDays).Select(policy => policy.ToRestRetentionPolicy()));
            return restList;
        }

        /// <summary>
        /// The int is cast to the enum without a range check, so an undefined number gives an enum
        /// value with no named member instead of an error.
        /// </summary>
        public static Agent.RetentionPolicy ToAgentRetentionPolicy(this Rest.RetentionPolicy restRetentionPolicy)
        {
            var agentRetentionPolicy = new Agent.RetentionPolicy()
            {
                IsPrimary = restRetentionPolicy.IsPrimary,
                RetentionDays = restRetentionPolicy.RetentionDays,
                GfsArchivalPolicy = (Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy)restRetentionPolicy.GfsArchivalPolicy,
                GfsArchiveWeekly = restRetentionPolicy.GfsArchiveWeekly,
                GfsArchiveMonthly = restRetentionPolicy.GfsArchiveMonthly,
                GfsArchiveYearly = restRetentionPolicy.GfsArchiveYearly,
                CanDelete = restRetentionPolicy.CanDelete,
                Id = restRetentionPolicy.Id,
                IsDefault = restRetentionPolicy.IsDefault,
                IsImmutable = restRetentionPolicy.IsImmutable
            };

            return agentRetentionPolicy;
        }

        /// <summary>
        /// RetentionDays goes through int.Parse, so missing or non-numeric text throws. Empty GFS
        /// counts default to 12 weekly, 12 monthly and 2 yearly, and non-empty ones must be valid
        /// integers. Id, IsDefault and IsImmutable are not set and keep their defaults, while
        /// CanDelete is always true.
        /// </summary>
        public static Agent.RetentionPolicy ToAgentRetentionPolicy(this RetentionPolicyData retentionPolicyData)
        {
            var agentRetentionPolicy = new Agent.RetentionPolicy()
            {
                IsPrimary = retentionPolicyData.IsPrimary,
                RetentionDays = int.Parse(retentionPolicyData.RetentionDays),
                GfsArchivalPolicy = retentionPolicyData.GfsArchivalPolicy.ToEnum<Vmb.SharedContracts.Data.Cdp.GfsArchivalPolicy>(),
                GfsArchiveWeekly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveWeekly) ? 12 : int.Parse(retentionPolicyData.GfsArchiveWeekly),
                GfsArchiveMonthly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveMonthly) ? 12 : int.Parse(retentionPolicyData.GfsArchiveMonthly),
                GfsArchiveYearly = string.IsNullOrEmpty(retentionPolicyData.GfsArchiveYearly) ? 2 : int.Parse(retentionPolicyData.GfsArchiveYearly),
                CanDelete = true
            };

            return agentRetentionPolicy;
        }

    }
}
