/*
 * Immutable per-tenant daily digest. It joins a ComplianceOverview, a RecentActivity and an
 * OrganizationState with the tenant's id, domain name and count of sites with policy-setting
 * conflicts. CustomerDailyDigest collects these per customer.
 */
using WelleRix.Contracts.Dto.Mpm.Compliance;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest
{
    [DataContract]
    [System.Serializable]
    public class TenantDailyDigest
    {
        /// <summary>
        /// Stores every argument as given, null nested objects included, so consumers have to
        /// null-check all three parts.
        /// </summary>
        public TenantDailyDigest(
            string tenantId,
            string tenantDomainName,
            int totalSitesWithPolicySettingsConflicts,
            ComplianceOverview complianceOverview,
            RecentActivity recentActivity,
            OrganizationState organizationState)
        {
            TenantId = tenantId;
            TenantDomainName = tenantDomainName;
            TotalSitesWithPolicySettingsConflicts = totalSitesWithPolicySettingsConflicts;
            ComplianceOverview = complianceOverview;
            RecentActivity = recentActivity;
            OrganizationState = organizationState;
        }

        [DataMember]
        public string TenantId { get; }

        [DataMember]
        public string TenantDomainName { get; }
        
        [DataMember]
        public int TotalSitesWithPolicySettingsConflicts { get; }

        [DataMember]
        public ComplianceOverview ComplianceOverview { get; }

        [DataMember]
        public RecentActivity RecentActivity { get; }
        
        [DataMember]
        public OrganizationState OrganizationState { get; }
    }
}
