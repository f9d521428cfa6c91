using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Alert;
using WelleRix.Contracts.Dto.Office.Billing;
using WelleRix.Contracts.Dto.Office.General;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Office.RetentionPolicy;
using WelleRix.Contracts.Dto.OfficeApi.Alert;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office.Roe;
using Newtonsoft.Json;

namespace WelleRix.Sdk.Office.Api
{
    /// <summary>
    /// Every method here catches its own exceptions, logs them and turns them into a
    /// CloudReturnResult, so callers check the outcome instead of handling throws.
    /// </summary>
    internal class Mail : IMail
    {
        #region Declarations

        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        #endregion Declarations

        #region Constructors

        internal Mail(ILogProvider logProvider,
            RoeClient roeClient)
        {
            // Both dependencies are required. Each is checked when the object is built, so later
            // calls can use it without a null check.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Provides the functionality to flag a Tenant as having activity
        /// Can be used to send a attention needed alert for tenant if has activity is set to false
        /// Or vice versa
        /// </summary>
        /// <param name="tenantId">The identifier of the Tenant on which the operation is being touched on</param>
        /// <param name="hasActivity">Value indicating whether the Tenant has activity or not</param>
        public CloudReturnResult FlagForActivity(string tenantId, bool hasActivity)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing FlagForActivity request");

                // The tenant ID and the activity flag are passed as trailing request arguments,
                // and the empty header dictionary adds no headers.
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, OfficeApiCallIdentifier.FlagForActivity, null, new Dictionary<string, string>(), tenantId, hasActivity);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Provides the functionality to flag a Tenant as having activity
        /// Can be used to send a attention needed alert for tenant if has activity is set to false
        /// Or vice versa
        /// </summary>
        /// <param name="tenantId">The identifier of the Tenant on which the operation is being touched on</param>
        /// <param name="hasActivity">Value indicating whether the Tenant has activity or not</param>
        public Task<CloudReturnResult> FlagForActivityAsync(string tenantId, bool hasActivity)
        {
            // Each Async variant simply runs the matching synchronous method on a new task from
            // the default scheduler. Failures are therefore still returned as mapped results and
            // never as a faulted task.
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return FlagForActivity(tenantId, hasActivity);
            });
        }

        /// <summary>
        /// Provides the functionality to inform the server on the outcome of a mailbox restore attempt(s)
        /// </summary>
        /// <param name="mailboxRestoreResult">List of objects containing the result of a restore operation for the mailboxes provided by an agent instance</param>
        /// <returns></returns>
        public CloudReturnResult ReportMailboxRestoreResult(List<MailboxRestoreResult> mailboxRestoreResult)
        {
            try
            {
                // A null list throws here and comes back as a mapped exception result, while an
                // empty list makes no request and reports success with 200 OK.
                if (mailboxRestoreResult.Any() == false)
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful, null);
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing ReportMailboxRestoreResult request");

                var toMailboxRestoreResult = new List<MailboxRestoreResult>();
                var toFileRestoreResult = new List<MailboxRestoreResult>();
                foreach (var restoreResult in mailboxRestoreResult)
                {
                    // Results are split by the runtime type of their destination payload because
                    // each destination has its own endpoint. Items whose payload is neither type,
                    // or is null, are dropped without being reported.
                    if (restoreResult.MailboxRestoreDestinationPayload is ToMailboxRestoreDestination)
                    {
                        toMailboxRestoreResult.Add(restoreResult);
                        continue;
                    }

                    if (restoreResult.MailboxRestoreDestinationPayload is ToFileRestoreDestination)
                    {
                        toFileRestoreResult.Add(restoreResult);
                    }
                }

                HttpResponse toFileWebResult = null;
                // Each endpoint is called only when its list is non-empty, so a batch of only
                // mailbox-destination results makes a single request. The file-destination request
                // is always sent first.
                if (toFileRestoreResult.Any())
                {
                    toFileWebResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportMailboxRestoreToZipResult, toFileRestoreResult, new Dictionary<string, string>());
                }

                HttpResponse toMailboxWebResult = null;
                if (toMailboxRestoreResult.Any())
                {
                    toMailboxWebResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportMailboxRestoreResult, toMailboxRestoreResult, new Dictionary<string, string>());
                }

                // When both kinds of result were sent, the file-destination response decides the
                // returned outcome unless the mailbox-destination post returned a non-success
                // status, in which case that response is returned. When neither list received
                // items, for example because every payload was of another destination type, both
                // responses are null and that null is what gets mapped.
                return toFileWebResult != null && (toMailboxWebResult == null || ((int)toMailboxWebResult.StatusCode >= 200 && (int)toMailboxWebResult.StatusCode < 300)) ? CloudReturnResultMapper.ToCloudReturnResult(toFileWebResult) : CloudReturnResultMapper.ToCloudReturnResult(toMailboxWebResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously provides the functionality to inform the server on the outcome of a mailbox restore attempt(s)
        /// </summary>
        /// <param name="mailboxRestoreResult">List of objects containing the result of a restore operation for the mailboxes provided by an agent instance</param>
        /// <returns></returns>
        public Task<CloudReturnResult> ReportMailboxRestoreResultAsync(List<MailboxRestoreResult> mailboxRestoreResult)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportMailboxRestoreResult(mailboxRestoreResult);
            });
        }

        /// <summary>
        /// Provides the functionality to raise a mailbox alert
        /// </summary>
        /// <param name="mailboxResultAlertBrief">List of items containing alert data</param>
        public CloudReturnResult RaiseMailboxAlert(List<MailboxResultAlertBrief> mailboxResultAlertBrief)
        {
            try
            {
                // The whole batch is refused if any one item is a restore operation, so no alerts
                // are sent at all, not even for the items that are valid. A null list throws here
                // and is returned as a mapped exception result.
                if (mailboxResultAlertBrief.Any(a => a.OperationType == MailboxOperationType.Restore))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"RaiseMailboxAlert has non backup operations");
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, new ErrorDetails("Invalid_Operation", "Has Restore Operations", ErrorSeverity.Critical));
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing RaiseMailboxAlert request");
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.RaiseMailboxAlert, mailboxResultAlertBrief, new Dictionary<string, string>());

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously provides the functionality to raise a mailbox alert
        /// </summary>
        /// <param name="mailboxResultAlertBrief">List of items containing alert data</param>
        public Task<CloudReturnResult> RaiseMailboxAlertAsync(List<MailboxResultAlertBrief> mailboxResultAlertBrief)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return RaiseMailboxAlert(mailboxResultAlertBrief);
            });
        }

        /// <summary>
        /// Updates the Billing Usage for the tenant entity
        /// </summary>
        /// <param name="forcedUpdate">When true will reset the date of the existing billing report and re-evaluate the totals on a forced basis</param>
        /// <param name="tenantUsage">A containing the billing usage of an Office tenant</param>
        public CloudReturnResult<List<string>> UpdateBillingUsage(bool forcedUpdate, OfficeUsageReport tenantUsage)
        {
            try
            {
                // A null tenantUsage throws here while building the log message, before any
                // request is made, and is returned through the exception mapping with no value.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing UpdateBillingUsage request Tenant: {tenantUsage.TenantId}");

                var result = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.UpdateBillingDatabaseWithEveryBackup, tenantUsage, null, forcedUpdate);
                var returnValue = new List<string>();
                // The body is read as a list of updated IDs only on 200 OK. Any other status keeps
                // the empty list, so callers receive an empty list and never null for a non-OK
                // response. A 200 response whose body holds the JSON literal null would still give
                // a null list.
                if (result.StatusCode == HttpStatusCode.OK)
                {
                    returnValue = JsonConvert.DeserializeObject<List<string>>(result.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"HTTP call was successful - Returning Updated IDs. Tenant: {tenantUsage.TenantId}");
                }
                return CloudReturnResultMapper.ToCloudReturnResult(result, returnValue);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<List<string>>(e, null);
            }
        }

        /// <summary>
        /// Asynchronously updates the Billing Usage for the tenant entity
        /// </summary>
        /// <param name="forcedUpdate">When true will reset the date of the existing billing report and re-evaluate the totals on a forced basis</param>
        /// <param name="tenantUsage">A containing the billing usage of an Office tenant</param>
        public Task<CloudReturnResult<List<string>>> UpdateBillingUsageAsync(bool forcedUpdate, OfficeUsageReport tenantUsage)
        {
            return new TaskFactory<CloudReturnResult<List<string>>>().StartNew(() =>
            {
                return UpdateBillingUsage(forcedUpdate, tenantUsage);
            });
        }

        /// <summary>
        /// Report a License abuse affecting an Office tenant
        /// </summary>
        /// <param name="entity">Brief details regarding license abuse affecting a tenant</param>
        public CloudReturnResult ReportUserLicenseAbuse(LicenseAbuseReport entity)
        {
            try
            {
                // A null report is refused with a 400 BadRequest failure without contacting the
                // server, rather than failing on the EntityId lookup in the log message below.
                if (entity == null)
                {
                    return new CloudReturnResult(HttpStatusCode.BadRequest, Outcome.Failed, new ErrorDetails("Invalid_Operation", "No item to report", ErrorSeverity.Critical));
                }

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing ReportUserLicenseAbuse request for {entity.EntityId}");
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportUserLicenseAbuse, entity, new Dictionary<string, string>());

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously report License abuse affecting an Office tenant
        /// </summary>
        /// <param name="entity">Brief details regarding license abuse affecting a tenant</param>
        public Task<CloudReturnResult> ReportUserLicenseAbuseAsync(LicenseAbuseReport entity)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportUserLicenseAbuse(entity);
            });
        }

        /// <summary>
        /// Retrieves inactive tenants from the online service.
        /// </summary>
        /// <returns>Returns an object containing a list of inactive tenant entity ids.</returns>
        public CloudReturnResult<List<string>> GetInactiveTenants()
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing GetInactiveTenants request");
                var result = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, OfficeApiCallIdentifier.GetInactiveTenants, null, null);
                var returnValue = new List<string>();
                // Only a 200 OK body is deserialized. On any other status the result carries an
                // empty list, while an exception during the call carries a null list instead.
                if (result.StatusCode == HttpStatusCode.OK)
                {
                    returnValue = JsonConvert.DeserializeObject<List<string>>(result.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"HTTP call was successful - Returning Inactive Tenant IDs.");
                }
                return CloudReturnResultMapper.ToCloudReturnResult(result, returnValue);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult<List<string>>(e, null);
            }
        }

        /// <summary>
        /// Asynchronously retrieves inactive tenants from the online service.
        /// </summary>
        /// <returns>Returns an object containing a list of inactive tenant entity ids.</returns>
        public Task<CloudReturnResult<List<string>>> GetInactiveTenantsAsync()
        {
            return new TaskFactory<CloudReturnResult<List<string>>>().StartNew(() =>
            {
                return GetInactiveTenants();
            });
        }

        /// <summary>
        /// Initiates a Purge from Azure Tenants operation via Retention Policy.
        /// </summary>
        /// <param name="purgeTenantsRequest">The request containing entity, agent and prune details/></param>
        public CloudReturnResult PurgeTenants(PurgeTenantsRequest purgeTenantsRequest)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing PurgeTenants request");
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Put, OfficeApiCallIdentifier.PurgeTenants, purgeTenantsRequest);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously initiates a Purge from Azure Tenants operation via Retention Policy.
        /// </summary>
        /// <param name="purgeTenantsRequest">The request containing entity, agent and prune details/></param>
        public Task<CloudReturnResult> PurgeTenantsAsync(PurgeTenantsRequest purgeTenantsRequest)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return PurgeTenants(purgeTenantsRequest);
            });
        }

        /// <summary>
        /// Report the result of an Office 365 Discovery request
        /// </summary>
        /// <param name="office365DiscoveryParameters">Office 365 Discovery parameters</param>
        public CloudReturnResult Office365Discovery(List<Office365DiscoveryParameters> office365DiscoveryParameters)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing Office365DiscoveryReport request");
                // Unlike the other calls, this one addresses the service by route URL and API
                // identifier rather than by a call identifier.
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiRouteUrl.Office365Discovery, ApiIdentifier.Office, office365DiscoveryParameters);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously Report the result of an Office 365 Discovery request
        /// </summary>
        /// <param name="office365DiscoveryParameters">Office 365 Discovery parameters</param>
        public Task<CloudReturnResult> Office365DiscoveryAsync(List<Office365DiscoveryParameters> office365DiscoveryParameters)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return Office365Discovery(office365DiscoveryParameters);
            });
        }

        /// <summary>
        /// Report the result of a mailbox discovery request
        /// </summary>
        /// <param name="mailboxDiscoveryParameters">Mailbox Discovery parameters</param>
        public CloudReturnResult MailboxDiscovered(List<MailboxDiscoveryParameters> mailboxDiscoveryParameters)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing MailboxDiscovered request");
                var office365DiscoveryParameters = new List<Office365DiscoveryParameters>();
                // Each legacy mailbox entry becomes one discovery item typed as Mailbox, carrying
                // its display name and status. The whole batch is then sent through
                // Office365Discovery, so both methods post to the same route. For example, two
                // tenants with three mailboxes each produce two parameter objects holding three
                // items apiece.
                foreach (var discoveryParameters in mailboxDiscoveryParameters)
                {
                    office365DiscoveryParameters.Add(new Office365DiscoveryParameters(discoveryParameters.TenantId, discoveryParameters.DiscoveredMailboxes.Select(s => new DiscoveredItem(s.MailboxDisplayName, s.MailboxDiscoveryStatus, OfficeObjectType.Mailbox)).ToList()));
                }
                // The inner call catches and maps its own failures. This outer catch therefore
                // only sees errors raised while converting, such as a null list or a null
                // DiscoveredMailboxes.
                return Office365Discovery(office365DiscoveryParameters);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously report the result of a mailbox discovery request
        /// </summary>
        /// <param name="mailboxDiscoveryParameters">Mailbox Discovery parameters</param>
        [Obsolete("Use the new Office365DiscoveryAsync method instead")]
        public Task<CloudReturnResult> MailboxDiscoveredAsync(List<MailboxDiscoveryParameters> mailboxDiscoveryParameters)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return MailboxDiscovered(mailboxDiscoveryParameters);
            });
        }

        /// <summary>
        /// Notifies that the subscription limit for the entity has been exceeded
        /// </summary>
        /// <param name="entityId">The identifier of entity limit has been exceeded</param>
        public CloudReturnResult SubscriptionLimitExceeded(string entityId)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing SubscriptionLimitExceeded request");
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.SubscriptionLimitExceeded, entityId);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously notifies tat the subscription limit for the entity has been exceeded
        /// </summary>
        /// <param name="entityId">The identifier of entity limit has been exceeded</param>
        public Task<CloudReturnResult> SubscriptionLimitExceededAsync(string entityId)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SubscriptionLimitExceeded(entityId);
            });
        }

        /// <summary>
        /// Notifies the service that the User Interface data needs to be reloaded for the entity
        /// </summary>
        /// <param name="entityId">The identifier of entity that needs to be reloaded</param>
        public CloudReturnResult ReloadActiveUserInterface(string entityId)
        {
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"Processing ReloadActiveUserInterface request");
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReloadActiveUserInterface, entityId);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously notifies the service that the User Interface data needs to be reloaded for the entity
        /// </summary>
        /// <param name="entityId">The identifier of entity that needs to be reloaded</param>
        public Task<CloudReturnResult> ReloadActiveUserInterfaceAsync(string entityId)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReloadActiveUserInterface(entityId);
            });
        }

        /// <summary>
        /// Report the result of a user status request
        /// </summary>
        /// <param name="tenantId">The tenant id the discovery results apply to</param>
        /// <param name="discoveryResults">Office Discovery result</param>
        public CloudReturnResult ReportDiscoveryResult(string tenantId, List<DiscoveryResult> discoveryResults)
        {
            try
            {
                // No trace is written before this request, unlike most calls in this class. Only
                // exceptions are logged.
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.DiscoveryResult, discoveryResults, new Dictionary<string, string>(), tenantId);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously report the result of a user status request
        /// </summary>
        /// <param name="tenantId">The tenant id the discovery results apply to</param>
        /// <param name="discoveryResults">Discovery results</param>
        public Task<CloudReturnResult> ReportDiscoveryResultAsync(string tenantId, List<DiscoveryResult> discoveryResults)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReportDiscoveryResult(tenantId, discoveryResults);
            });
        }

        /// <summary>
        /// Asynchronously Update Skipped Items Request Status
        /// </summary>
        /// <param name="userId">The CloudBackup User Id</param>
        /// <param name="viewSkippedItemsResult">The View Skipped Items Result</param>
        public Task<CloudReturnResult> ReplyToOnWarningItemsRequestAsync(string userId, List<ViewSkippedItemsResult> viewSkippedItemsResult)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return ReplyToOnWarningItemsRequest(userId, viewSkippedItemsResult);
            });
        }

        /// <summary>
        /// Update Skipped Items Request Status
        /// </summary>
        /// <param name="userId">The CloudBackup User Id</param>
        /// <param name="viewSkippedItemsResult">The View Skipped Items Result</param>
        public CloudReturnResult ReplyToOnWarningItemsRequest(string userId, List<ViewSkippedItemsResult> viewSkippedItemsResult)
        {
            try
            {
                // The user ID is passed as a trailing request argument, and the list is posted as
                // the request body.
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ViewSkippedItemsResult, viewSkippedItemsResult, null, userId);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asks center to set or remove migration status of entity
        /// </summary>
        /// <param name="entityId">The identifier of the LTEntity</param>
        /// <param name="putInMigrationMode">Indication of whether to migrate this entity or not</param>
        /// <param name="targetRegion">Indication of the target data region</param>
        public CloudReturnResult SetEntityMigrationStatus(string entityId, bool putInMigrationMode, DataCentreRegion targetRegion)
        {
            try
            {
                // Migration state is changed through a GET request, with the entity, the mode flag
                // and the target region passed as trailing request arguments.
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, OfficeApiCallIdentifier.SetEntityMigrationStatus, null, null, entityId, putInMigrationMode, targetRegion);
                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronous call to Ask center to set or remove migration status of entity
        /// </summary>
        /// <param name="entityId">The identifier of the LTEntity</param>
        /// <param name="putInMigrationMode">Indication of whether to migrate this entity or not</param>
        /// <param name="targetRegion">Indication of the target data region</param>
        public Task<CloudReturnResult> SetEntityMigrationStatusAsync(string entityId, bool putInMigrationMode, DataCentreRegion targetRegion)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() =>
            {
                return SetEntityMigrationStatus(entityId, putInMigrationMode, targetRegion);
            });
        }

        /// <summary>
        /// Get the tenant and cmc entities that need to migrate to a different data region
        /// </summary>
        /// <param name="entityId">The identifier for getting the tenant details</param>
        public CloudReturnResult<List<TenantMigrationDetails>> GetTenantAndCmcEntityToMigrate(string entityId)
        {
            // The list is declared outside the try block so that the exception path can return it.
            // That path therefore gives an empty list, unlike the billing and inactive-tenant
            // calls, which return null when they fail.
            var returnValue = new List<TenantMigrationDetails>();
            try
            {
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, OfficeApiCallIdentifier.GetTenantAndCmcEntityToMigrate, null, null, entityId);
                if (webResult.StatusCode == HttpStatusCode.OK)
                {
                    returnValue = JsonConvert.DeserializeObject<List<TenantMigrationDetails>>(webResult.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"HTTP call was successful - Returning Tenant to migrate.");
                }
                return CloudReturnResultMapper.ToCloudReturnResult(webResult, returnValue);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e, returnValue);
            }
        }

        /// <summary>
        /// Asynchronous call to get the tenan and cmc entities that need to migrate to a different data region
        /// </summary>
        /// <param name="entityId">The identifier for getting the tenant details</param>
        public Task<CloudReturnResult<List<TenantMigrationDetails>>> GetTenantAndCmcEntityToMigrateAsync(string entityId)
        {
            return new TaskFactory<CloudReturnResult<List<TenantMigrationDetails>>>().StartNew(() =>
            {
                return GetTenantAndCmcEntityToMigrate(entityId);
            });
        }

        /// <summary>
        /// Confirms tenant migration to a new data region
        /// </summary>
        /// <param name="tenantId">The identifier of the Tenant to confirm migration status for</param>
        public CloudReturnResult SetTenantAsMigrated(string tenantId)
        {
            try
            {
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Get, OfficeApiCallIdentifier.SetTenantAsMigrated, null, null, tenantId);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously confirms tenant migration to a new data region
        /// </summary>
        /// <param name="tenantId">The identifier of the Tenant to confirm migration status for</param>
        public Task<CloudReturnResult> SetTenantAsMigratedAsync(string tenantId)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => SetTenantAsMigrated(tenantId));
        }

        /// <summary>
        /// Report an email for an entity regarding backups that have been auto-disabled
        /// </summary>
        /// <param name="report">A report object containing the emails and entity</param>
        public CloudReturnResult ReportAutoDisableBackups(EntityReportAutoDisabledBackups report)
        {
            try
            {
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportAutoDisabledBackups, report);

                return CloudReturnResultMapper.ToCloudReturnResult(webResult);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Asynchronously reports an email for an entity regarding backups that have been auto-disabled
        /// </summary>
        /// <param name="report">A report object containing the emails and entity</param>
        public Task<CloudReturnResult> ReportAutoDisableBackupsAsync(EntityReportAutoDisabledBackups report)
        {
            return new TaskFactory<CloudReturnResult>().StartNew(() => ReportAutoDisableBackups(report));
        }

        /// <summary>
        /// Initiates a Purge Azure Tenants operation via Retention Policy.
        /// </summary>
        /// <param name="purgeAzureTenantsBrief">The request containing agent and prune details/></param>
        public CloudReturnResult<List<string>> PurgeAzureTenants(PurgeAzureTenantsBrief purgeAzureTenantsBrief)
        {
            // The list is declared outside the try block so that a failed call still returns an
            // empty list of purged tenant IDs rather than null.
            var returnValue = new List<string>();
            try
            {
                var webResult = roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.PurgeAzureTenants, purgeAzureTenantsBrief);
                // Only a 200 OK body is read as the IDs of tenants deleted from Azure. Any other
                // status reports an empty list.
                if (webResult.StatusCode == HttpStatusCode.OK)
                {
                    returnValue = JsonConvert.DeserializeObject<List<string>>(webResult.ResponseData);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $@"HTTP call was successful - Returning Tenants which were deleted from azure.");
                }
                return CloudReturnResultMapper.ToCloudReturnResult(webResult, returnValue);
            }
            catch (Exception e)
            {
                logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(e, returnValue);
            }
        }

        /// <summary>
        /// Asynchronously Initiates a Purge Azure Tenants operation via Retention Policy.
        /// </summary>
        /// <param name="purgeAzureTenantsBrief">The request containing agent and prune details/></param>
        public Task<CloudReturnResult<List<string>>> PurgeAzureTenantsAsync(PurgeAzureTenantsBrief purgeAzureTenantsBrief)
        {
            return new TaskFactory<CloudReturnResult<List<string>>>().StartNew(() =>
            {
                return PurgeAzureTenants(purgeAzureTenantsBrief);
            });
        }

        #endregion Methods
    }
}
