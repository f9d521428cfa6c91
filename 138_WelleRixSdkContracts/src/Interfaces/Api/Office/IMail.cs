namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Billing;
    using WelleRix.Contracts.Dto.Office.General;
    using WelleRix.Contracts.Dto.Office.Operation;
    using WelleRix.Contracts.Dto.OfficeApi.Alert;
    using Data.Results;

    /// <summary>
    /// Office engine api mailbox SDK common interface
    /// </summary>
    public interface IMail
    {
        /// <summary>
        /// Sends an async flag for activity request
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="hasActivity">Whether it has activity</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult FlagForActivity(string tenantId, bool hasActivity);

        /// <summary>
        /// Sends an async flag for activity request
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="hasActivity">Whether it has activity</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> FlagForActivityAsync(string tenantId, bool hasActivity);

        /// <summary>
        /// Sends an async update billing usage request
        /// </summary>
        /// <param name="forcedUpdate">Whether it is a forced update</param>
        /// <param name="tenantUsage">The usage</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult<List<string>> UpdateBillingUsage(bool forcedUpdate, OfficeUsageReport tenantUsage);

        /// <summary>
        /// Sends an async update billing usage request
        /// </summary>
        /// <param name="forcedUpdate">Whether it is a forced update</param>
        /// <param name="tenantUsage">The usage</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult<List<string>>> UpdateBillingUsageAsync(bool forcedUpdate, OfficeUsageReport tenantUsage);

        /// <summary>
        /// Sends an async report license abuse request
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportUserLicenseAbuse(LicenseAbuseReport entity);

        /// <summary>
        /// Sends an async report license abuse request
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportUserLicenseAbuseAsync(LicenseAbuseReport entity);

        /// <summary>
        /// Sends an async mail restore result request
        /// </summary>
        /// <param name="mailboxRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportMailboxRestoreResult(List<MailboxRestoreResult> mailboxRestoreResult);

        /// <summary>
        /// Sends an async mail restore result request
        /// </summary>
        /// <param name="mailboxRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportMailboxRestoreResultAsync(List<MailboxRestoreResult> mailboxRestoreResult);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="mailboxResultAlertBrief">The alert</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult RaiseMailboxAlert(List<MailboxResultAlertBrief> mailboxResultAlertBrief);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="mailboxResultAlertBrief">The alert</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> RaiseMailboxAlertAsync(List<MailboxResultAlertBrief> mailboxResultAlertBrief);

        /// <summary>
        /// Sends an async deactivate case-expired evaluation, and free customers tenants request
        /// </summary>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult<List<string>> GetInactiveTenants();

        /// <summary>
        /// Sends an async deactivate case-expired evaluation, and free customers tenants request
        /// </summary>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult<List<string>>> GetInactiveTenantsAsync();

        /// <summary>
        /// Sends an async purge tenants request
        /// </summary>
        /// <param name="purgeTenantsRequest">The tenants to be purged request</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult PurgeTenants(PurgeTenantsRequest purgeTenantsRequest);

        /// <summary>
        /// Sends an async purge tenants request
        /// </summary>
        /// <param name="purgeTenantsRequest">The tenants to be purged request</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> PurgeTenantsAsync(PurgeTenantsRequest purgeTenantsRequest);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="office365DiscoveryParameters">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult Office365Discovery(List<Office365DiscoveryParameters> office365DiscoveryParameters);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="office365DiscoveryParameters">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> Office365DiscoveryAsync(List<Office365DiscoveryParameters> office365DiscoveryParameters);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="mailboxDiscoveryParameters">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult MailboxDiscovered(List<MailboxDiscoveryParameters> mailboxDiscoveryParameters);

        /// <summary>
        /// Sends an async discovery request
        /// </summary>
        /// <param name="mailboxDiscoveryParameters">The user discovery parameters</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> MailboxDiscoveredAsync(List<MailboxDiscoveryParameters> mailboxDiscoveryParameters);

        /// <summary>
        /// Sends an async subscription limit exceeded request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult SubscriptionLimitExceeded(string entityId);

        /// <summary>
        /// Sends an async subscription limit exceeded request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> SubscriptionLimitExceededAsync(string entityId);

        /// <summary>
        /// Sends an async reload active user interface request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReloadActiveUserInterface(string entityId);

        /// <summary>
        /// Sends an async reload active user interface request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReloadActiveUserInterfaceAsync(string entityId);

        /// <summary>
        /// Sends an async report discovery result request
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="discoveryResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportDiscoveryResult(string tenantId, List<DiscoveryResult> discoveryResults);

        /// <summary>
        /// Sends an async report discovery result request
        /// </summary>
        /// <param name="tenantId">The tenant id</param>
        /// <param name="discoveryResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportDiscoveryResultAsync(string tenantId, List<DiscoveryResult> discoveryResults);

        /// <summary>
        /// Sends an async reply to on warning items request
        /// </summary>
        /// <param name="userId">The user id</param>
        /// <param name="viewSkippedItemsResult">The viewSkippedItemsResult</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReplyToOnWarningItemsRequest(string userId, List<ViewSkippedItemsResult> viewSkippedItemsResult);

        /// <summary>
        /// Sends an async reply to on warning items request
        /// </summary>
        /// <param name="userId">The user id</param>
        /// <param name="viewSkippedItemsResult">The viewSkippedItemsResult</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReplyToOnWarningItemsRequestAsync(string userId, List<ViewSkippedItemsResult> viewSkippedItemsResult);

        /// <summary>
        /// Sends an async set tenant's or cmcEntity migration status request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <param name="putInMigrationMode">The flag indicating will decide whether tenant's tasks will be disabled</param>
        /// <param name="targetRegion">The region to migrate tenant to</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult SetEntityMigrationStatus(string entityId, bool putInMigrationMode, WelleRix.Contracts.Dto.Enums.Common.DataCentreRegion targetRegion);

        /// <summary>
        /// Sends an async set tenant's or cmcEntity migration status request
        /// </summary>
        /// <param name="entityId">The tenant id</param>
        /// <param name="putInMigrationMode">The flag indicating will decide whether tenant's tasks will be disabled</param>
        /// <param name="targetRegion">The region to migrate tenant to</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> SetEntityMigrationStatusAsync(string entityId, bool putInMigrationMode, WelleRix.Contracts.Dto.Enums.Common.DataCentreRegion targetRegion);

        /// <summary>
        /// Sends an async get cmcEntity and its tenants and users status request
        /// </summary>
        /// <param name="entityId">The entityId</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult<List<TenantMigrationDetails>> GetTenantAndCmcEntityToMigrate(string entityId);

        /// <summary>
        /// Sends an async get cmcEntity and its tenants and users starus request
        /// </summary>
        /// <param name="entityId">The entityId</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult<List<TenantMigrationDetails>>> GetTenantAndCmcEntityToMigrateAsync(string entityId);

        /// <summary>
        /// Sends an async set tenant as migrated request
        /// </summary>
        /// <param name="tenantId">The tenant to be set as migrated</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult SetTenantAsMigrated(string tenantId);

        /// <summary>
        /// Sends an async set tenant as migrated request
        /// </summary>
        /// <param name="tenantId">The tenant to be set as migrated</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> SetTenantAsMigratedAsync(string tenantId);

        /// <summary>
        /// Sends an async report auto disable backup request
        /// </summary>
        /// <param name="report">The report</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportAutoDisableBackups(WelleRix.Contracts.Dto.Office.Alert.EntityReportAutoDisabledBackups report);

        /// <summary>
        /// Sends an async report auto disable backup request
        /// </summary>
        /// <param name="report">The report</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportAutoDisableBackupsAsync(WelleRix.Contracts.Dto.Office.Alert.EntityReportAutoDisabledBackups report);
    }
}
