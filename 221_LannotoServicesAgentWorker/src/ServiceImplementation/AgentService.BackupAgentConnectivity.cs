/*
 * Runs the agent's periodic background duties: throttled product-update checks against the
 * licensing catalog, weekly license-key reactivation, and a sweep that tests and repairs the
 * connection to each configured backup agent. Settings and results move through configuration
 * units of work from providerFactory, and the connection manager is reloaded whenever a stored
 * token changes. Failures are caught and traced rather than thrown, so a timer-driven caller keeps
 * running. The connectivity sweep must load the two-way token from disk first. It then tests
 * agents one by one, saves all status changes in a single batch, sets the connectivity timer to a
 * ten-minute period once every agent has a status, and asks the configuration sync to push agents
 * that came back to success.
 */
namespace Lannoto.Services.Agent.Worker.ServiceImplementation {
    using Lannoto.Base.Drives;
    using Lannoto.Base.Errors;
    using Lannoto.Base.Utilities.Comparers;
    using Lannoto.Constants;
    using Lannoto.Contracts;
    using Lannoto.Contracts.Data.BackupAgents;
    using Lannoto.Contracts.Data.Callbacks;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Exceptions;
    using Lannoto.Contracts.Data.History;
    using Lannoto.Contracts.Data.Installers;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Logging;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Data.Support;
    using Lannoto.Contracts.Data.Updates;
    using Lannoto.Contracts.Enums;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Config;
    using Lannoto.Contracts.Interfaces.Config.Repositories;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Managers;
    using Lannoto.Contracts.Interfaces.Proxy;
    using Lannoto.Contracts.Mappers;
    using Lannoto.Contracts.Mappers.Connections;
    using Lannoto.PortalModels.SubscriptionApi;
    using Lannoto.Resources.Strings;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.Agent.Interface.Data;
    using Lannoto.Services.BackupAgent.Interface;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.HostManagement;
    using Lannoto.Vmb.SharedContracts.Data.Jobs;
    using Lannoto.Vmb.SharedContracts.Data.Licensing;
    using Castle.MicroKernel;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Reflection;
    using System.ServiceModel;
    using System.Threading;
    using System.Timers;

    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration {
        /// <summary>
        /// Decides whether the update catalog must be queried, queries it, and stores or clears the
        /// cached result. It returns the catalog's details, or null when no query was made or an
        /// exception hit before the reply arrived. A manual call always queries. A scheduled call
        /// queries only when checks are enabled and the throttle window has passed.
        /// </summary>
        private List<CheckForUpdateDetails> HandleCheckForUpdates(bool manualCall = false) {
            List<CheckForUpdateDetails> checkForUpdateDetails = null;

            try {
                // Seeding the flag with manualCall is what makes a manual call bypass the throttle
                // below, since the throttle branches can only set it to true.
                var checkForUpdatesCatalog = manualCall;
                List<LicenseDetails> licenses = null;
                IEnumerable<string> hostOperatingSystemTypes = null;
                using (var configUow = providerFactory.Config.GetConfigUow(readonlyMode: true)) {
                    var checkForUpdates = configUow.Globals.GetState(Globals.ProductUpdate_CheckForFuture);
                    var waitSevenDaysBetweenChecks = configUow.Globals.GetState(Globals.ProductUpdate_WaitSevenDays);

                    // A scheduled call with automatic checks off does nothing here, and licenses
                    // stays null, which is fine because it is only read when the flag is set.
                    if (checkForUpdates || manualCall) {
                        var lastCheckedDate = configUow.Globals.GetDate(Globals.ProductUpdate_LastUpdateCheckedDate);
                        // Throttle example: last check three days ago queries the catalog when the
                        // seven-day wait is off (3 >= 1) but not when it is on (3 < 7). No stored
                        // date always queries.
                        if (waitSevenDaysBetweenChecks) {
                            if (!lastCheckedDate.HasValue ||
                                DateTime.Now.Subtract(lastCheckedDate.Value).TotalDays >= 7) {
                                checkForUpdatesCatalog = true;
                            }
                        } else if (!lastCheckedDate.HasValue ||
                                   DateTime.Now.Subtract(lastCheckedDate.Value).TotalDays >= 1) {
                            checkForUpdatesCatalog = true;
                        }

                        // Licenses and host OS types are read here, while the read-only unit of
                        // work is still open, because the catalog request built after it is
                        // disposed needs them.
                        if (checkForUpdatesCatalog) {
                            licenses = configUow.Licenses.Get().ToList();
                            // Host OS types go to the catalog as the enum's integer value in text
                            // form.
                            hostOperatingSystemTypes = configUow.Hosts.GetHostOperatingSystemType().Select(s => ((int)s).ToString());
                        } else {
                            // Inside the throttle window the last stored catalog result is
                            // replayed, so an UpdateAvailable callback is queued on every
                            // scheduled call without contacting the catalog.
                            var checkForUpdatesGlobal = configUow.Globals.Get(Globals.ProductUpdate_CheckResult);
                            if (checkForUpdatesGlobal != null && !string.IsNullOrWhiteSpace(checkForUpdatesGlobal.Value)) {
                                var checkForUpdateResult = JsonConvert.DeserializeObject<CheckForUpdateDetails>(checkForUpdatesGlobal.Value);

                                // A comparer result of 1 is treated as the stored latest version
                                // being newer than agentProductVersion, the same meaning used
                                // after a live query.
                                if (VersionComparing.CompareTwoClientVersions(agentProductVersion, checkForUpdateResult.LatestProductVersion) == 1) {
                                    this.providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.UpdateAvailable, checkForUpdateResult), true);
                                }
                            }
                        }
                    }
                }

                // The catalog call runs after the configuration unit of work is disposed, so no
                // unit of work is held open during it.
                if (checkForUpdatesCatalog) {
                    var updateQuery = new CheckForUpdateRequestBrief {
                        ProductVersion = agentProductVersion,
                        CustomerEntity = providerFactory.LicensingProvider.GetCustomerEntityType(),
                        LicenseKeys = licenses.Select(s => new LicenseKeyIdentifierBrief { LicenseEdition = s.Edition.ToString(), UniqueID = s.LicenseKey }).ToList(),
                    };
                    checkForUpdateDetails = providerFactory.LicensingProvider.CheckForUpdate(updateQuery, hostOperatingSystemTypes);

                    // Only the first entry flagged Notify drives storage. If no entry has Notify
                    // set, nothing is stored and the check date is not stamped, so the next
                    // scheduled call queries again.
                    var checkForUpdateResult = checkForUpdateDetails.FirstOrDefault(w => w.Notify);
                    if (checkForUpdateResult != null) {
                        var result = VersionComparing.CompareTwoClientVersions(agentProductVersion, checkForUpdateResult.LatestProductVersion);

                        using (var configUow = providerFactory.Config.GetConfigUow(readonlyMode: false)) {
                            // The comparer codes used here are 1 (newer version available, cache
                            // it and notify), -1 (agent is ahead) and -2 (comparison error). Both
                            // -1 and -2 clear the cached result so it is not replayed later.
                            if (result == 1) {
                                configUow.Globals.Set(new Global {
                                    Key = Globals.ProductUpdate_CheckResult,
                                    Value = JsonConvert.SerializeObject(checkForUpdateResult)
                                });

                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"There is an update available. Latest Version is: {checkForUpdateResult.LatestProductVersion} while current version is: {agentProductVersion}. Adding Callback");
                                this.providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.UpdateAvailable, checkForUpdateResult), true);
                            } else if (result == -1) {
                                configUow.Globals.Delete(Globals.ProductUpdate_CheckResult);
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"The current version ({agentProductVersion}) is greater than the latest version ({checkForUpdateResult.LatestProductVersion}). Ignoring...");
                            } else if (result == -2) {
                                configUow.Globals.Delete(Globals.ProductUpdate_CheckResult);
                                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"An error has occurred while comparing Latest Version: {checkForUpdateResult.LatestProductVersion} to current version: {agentProductVersion}");
                            }

                            // The date is stamped for any comparer result once a notifying entry
                            // exists, including a result that matches no branch above.
                            configUow.Globals.Set(Globals.ProductUpdate_LastUpdateCheckedDate, DateTime.Now);
                            configUow.SaveChanges();
                        }
                    }
                }
            } catch (Exception ex) {
                // Any failure, including one from the catalog or from deserializing the cached
                // JSON, is only traced. The return value is then whatever checkForUpdateDetails
                // held at that point.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred while handling check for update", ex);
            }

            return checkForUpdateDetails;
        }

        /// <summary>
        /// Re-activates the agent's own license and then each host's license at most once every
        /// seven days. After the first exception it switches itself off through
        /// disableKeyReactivationCalls.
        /// </summary>
        private void HandleLicenseActivations() {
            try {
                if (disableKeyReactivationCalls) {
                    return;
                }

                using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: false)) {
                    try {
                        // Window example: last activation eight days ago (8 >= 7) runs the calls,
                        // two days ago skips them. With no stored date they always run.
                        var lastCheckedDate = configUow.Globals.GetDate(nameof(VmbProductUpdate.ProductUpdate_LastLicenseCheckedDate));
                        if (!lastCheckedDate.HasValue || DateTime.Now.Subtract(lastCheckedDate.Value).TotalDays >= 7) {
                            var productPollingActionType = ProductPollingActionType.UpdateCheck;
                            // userType and the final literal argument in the next call are passed
                            // as they stand. For hosts, the host type cast to int takes the
                            // userType position.
                            var userType = 3;

                            // The agent itself is activated with an empty license key. Each host
                            // then gets its own call with its license key id (empty when null) and
                            // its hardware id (empty when null or empty).
                            providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(productPollingActionType, downloadId, userType, agentProductVersion, "", hardwareId, "AHB");
                            var hostsBase = configUow.Hosts.GetBase(false, true);
                            foreach (var host in hostsBase) {
                                providerFactory.LicensingProvider.SafeActivateLicenseKeyAsync(productPollingActionType, downloadId, (int)host.HostType, agentProductVersion, host.LicenseKeyId ?? "", hardwareId, string.IsNullOrEmpty(host.HardwareId) ? "" : host.HardwareId);
                            }

                            // The date is stamped only after every call has been issued. If any
                            // step throws first, no date is saved and the disable flag stops
                            // further attempts.
                            configUow.Globals.Set(nameof(VmbProductUpdate.ProductUpdate_LastLicenseCheckedDate), DateTime.Now);
                            configUow.SaveChanges();
                        }
                    } catch (Exception ex) {
                        // only once in a session
                        disableKeyReactivationCalls = true;
                        // This inner catch handles failures during the activation work, while the
                        // using block still disposes the unit of work. The outer catch covers a
                        // failure to open the unit of work itself.
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while activating license keys", ex);
                    }
                }
            } catch (Exception ex) {
                // only once in a session
                disableKeyReactivationCalls = true;
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occured while handling license activations", ex);
            }
        }

        /// <summary>
        /// Timer callback whose state argument is unused; it only forwards to
        /// HandleHostsConnectivity.
        /// </summary>
        private void ConnectivityCheckElapsed(object stateInfo) {
            HandleHostsConnectivity();
        }
        /// <summary>
        /// Polls the disk for the two-way authentication token up to 20 times, sleeping 2000 ms
        /// after each miss. In the worst case it blocks the calling thread for 20 sleeps, about 40
        /// seconds, and then returns null.
        /// </summary>
        private string RetrieveTwoWayAuthenticationToken() {
            var authenticationToken = string.Empty;
            int retryCounter = 0;
            while (string.IsNullOrWhiteSpace(authenticationToken)) {
                // The counter is checked before each read, so the twentieth miss still sleeps once
                // before the loop ends.
                if (retryCounter >= 20) {
                    break;
                }

                retryCounter++;
                authenticationToken = this.providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();

                if (string.IsNullOrWhiteSpace(authenticationToken)) {
                    Thread.Sleep(2000);
                }
            }

            // A blank or whitespace token is returned as null, so callers only need a
            // null-or-whitespace check.
            if (!string.IsNullOrWhiteSpace(authenticationToken)) {
                return authenticationToken;
            }
            return null;
        }
        /// <summary>
        /// Tests one backup agent over the two-way channel. It first makes the stored token or
        /// credentials usable, and returns the status reported by the agent.
        /// AlreadyManagedException maps to AlreadyManaged and any other exception maps to Failed.
        /// On success it also persists Success and updates the passed backupAgent object.
        /// </summary>
        private BackupAgentConnectionStatus TestBackupAgentConnectionTwoWay(IProxyHelper<IBackupAgentService> proxyHelper, Lannoto.Contracts.Data.Config.BackupAgent backupAgent, string authenticationTokenToSend) {
            try {
                // connection is null when the connection manager has no entry managed by this
                // agent id.
                var connection = this.connectionManager.GetConnectionByManagedByBackupAgentId(backupAgent.Id);
                var returnbackupAgentToken = string.Empty;


                //Check if connection is local && password is empty or authentication token does not match
                if (connection != null &&
                    string.IsNullOrWhiteSpace(connection.Password) && ConnectionMapper.IsLocalConnection(connection) ||
                    ConnectionMapper.IsLocalConnection(connection) &&
                    !connection.Password.Equals(authenticationTokenToSend)) {
                    // Fix the backup agent token first.
                    using (var configUow = this.configProvider.GetConfigUow(readonlyMode: false)) {
                        // For a local connection whose stored password is blank or differs from
                        // the disk token, the disk token is saved as the agent's authentication
                        // token before testing.
                        configUow.BackupAgents.SetAuthenticationToken(
                            backupAgent.Id,
                            authenticationTokenToSend);
                        configUow.SaveChanges();
                    }

                    // Reloading refreshes the manager's cache. Assigning the token to the local
                    // connection object as well lets the test below use it without fetching the
                    // connection again.
                    this.connectionManager.Load();
                    connection.Password = authenticationTokenToSend;
                }

                // Re-authentication is needed when there is still no password, or when a remote
                // agent was last saved as FailedAuthentication.
                if (string.IsNullOrWhiteSpace(connection?.Password) ||
                    (!ConnectionMapper.IsLocalConnection(connection) && backupAgent.ConnectionStatus == BackupAgentConnectionStatus.FailedAuthentication)) {
                    // Backup agent doesn't exist in connection manager. Attempt to add it with credentials from installer
                    var hostCredentials = this.providerFactory.BackupAgentInstallerProvider.UnprotectAndDeserializeHostCredentials();

                    // With no installer credentials stored, the agent cannot be re-authenticated,
                    // so FailedAuthentication is returned without contacting it.
                    if (!hostCredentials.Any()) {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve Backup Agent ID: " + backupAgent.Id + " Connection Details. Manual connection edit needed");
                        return BackupAgentConnectionStatus.FailedAuthentication;
                    }

                    // Credentials are matched by agent id. When none match, the else branch also
                    // returns FailedAuthentication.
                    var hostCredential = hostCredentials.FirstOrDefault(a => a.Id == backupAgent.Id);
                    if (hostCredential != null) {
                        // A fresh connection is built from the installer's host address and
                        // credentials and replaces the one from the manager for the rest of the
                        // method.
                        connection = this.connectionManager.BuildConnectionDetails(
                            hostCredential.HostAddress,
                            new Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential(String.Empty, hostCredential.Username, hostCredential.Password,
                                hostCredential.Domain),
                            string.Empty);
                        ServiceReturn authenticateResult = null;

                        // Authenticate runs inside the proxy's connection delegate, and the
                        // agent's token comes back through the out parameter captured in
                        // returnbackupAgentToken.
                        proxyHelper.OpenConnection(
                            connection,
                            b => { authenticateResult = b.Authenticate(hostCredential.Username, hostCredential.Password, hostCredential.Domain, out returnbackupAgentToken); });

                        // The token is stored only when authentication succeeded and the token is
                        // not blank. Otherwise execution still continues to the two-way test with
                        // the built connection.
                        if (authenticateResult != null &&
                            authenticateResult.ReturnResult == ServiceReturnResult.Success &&
                            !string.IsNullOrWhiteSpace(returnbackupAgentToken)) {
                            using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: false)) {
                                configUow.BackupAgents.SetAuthenticationToken(
                                    backupAgent.Id,
                                    returnbackupAgentToken);
                                configUow.SaveChanges();
                            }

                            this.connectionManager.Load();
                        }
                    } else {
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve Backup Agent ID: " + backupAgent.Id + " Connection Details.");
                        return BackupAgentConnectionStatus.FailedAuthentication;
                    }
                }

                ServiceReturn<BackupAgentConnectionStatus> testConnectionTwoWayReturn = null;
                var agentId = this.providerFactory.WindowsConnectionProvider.GetAgentId();
                // The two-way test sends connection.Password along with the agent id and this
                // agent's own id.
                proxyHelper.OpenConnection(
                    connection,
                    c => { testConnectionTwoWayReturn = c.TestConnection2Way(connection.Password, backupAgent.Id, agentId); });

                // Success is written immediately in its own unit of work. The caller may record
                // the same status again in its batch, which writes the same value.
                if (testConnectionTwoWayReturn.ReturnResult == ServiceReturnResult.Success) {
                    if (backupAgent.ConnectionStatus != BackupAgentConnectionStatus.Success) {
                        using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: false)) {
                            configUow.BackupAgents.SetConnectionStatus(backupAgent.Id,
                                BackupAgentConnectionStatus.Success);
                            configUow.SaveChanges();
                        }
                        // Updating the in-memory object matters to the caller, whose check that
                        // every agent has a status reads these objects.
                        backupAgent.ConnectionStatus = BackupAgentConnectionStatus.Success;
                    }
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Vellarel Backup Agent Connection " + connection.ServerAddress + ":" + connection.ServerPort + " - Successful.");
                } else {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Vellarel Backup Agent Connection " + connection.ServerAddress + ":" + connection.ServerPort + " - Failed.");
                }

                // The status in ReturnData is returned whatever ReturnResult says, so a call whose
                // result was not Success can still report any status.
                return testConnectionTwoWayReturn.ReturnData;
            } catch (AlreadyManagedException ex) {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), ex);
                // An agent that is already managed is reported as AlreadyManaged instead of a
                // generic failure.
                return BackupAgentConnectionStatus.AlreadyManaged;
            } catch (Exception ex) {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), ex);
                return BackupAgentConnectionStatus.Failed;
            }
        }

        /// <summary>
        /// Adds or overwrites the per-agent test result, so the last write wins. An agent first
        /// recorded from the saved-status test and then repaired ends up with the repair result.
        /// </summary>
        private void UpsertBackupAgentStatus(Dictionary<string, BackupAgentTestConnectionResult> backupAgentStatus, string backupAgentId, BackupAgentTestConnectionResult status) {
            if (backupAgentStatus.ContainsKey(backupAgentId)) {
                backupAgentStatus[backupAgentId] = status;
            } else {
                backupAgentStatus.Add(backupAgentId, status);
            }
        }
        /// <summary>
        /// Same add-or-overwrite rule for the statuses that will be persisted in one batch at the
        /// end of the sweep.
        /// </summary>
        private void UpsertConnectionStatusToUpdate(Dictionary<string, BackupAgentConnectionStatus> backupAgentStatus, string backupAgentId, BackupAgentConnectionStatus status) {
            if (backupAgentStatus.ContainsKey(backupAgentId)) {
                backupAgentStatus[backupAgentId] = status;
            } else {
                backupAgentStatus.Add(backupAgentId, status);
            }
        }
        /// <summary>
        /// Tests every configured backup agent, tries to repair any that are not at Success, and
        /// persists status changes in one save. It returns a test result per agent id. Agents that
        /// hit an unclassified exception are left out of the result.
        /// </summary>
        private Dictionary<string, BackupAgentTestConnectionResult> HandleBackupAgentConnectivity() {
            var backupAgentConnectionStatuses = new Dictionary<string, BackupAgentTestConnectionResult>();
            // Ids of agents repaired to Success during this sweep; they are handed to the
            // configuration sync at the end.
            var updatedConnIds = new List<string>();
            try {
                var authenticationToken = RetrieveTwoWayAuthenticationToken();

                // Without the disk token, no agent can be repaired, so an empty result is returned
                // and nothing is saved; the timer is not changed either.
                if (string.IsNullOrWhiteSpace(authenticationToken)) {
                    this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to load the Two Way Authentication Token from Disk.");
                    return backupAgentConnectionStatuses;
                }

                List<Lannoto.Contracts.Data.Config.BackupAgent> backupAgents;
                using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: true)) {
                    // The agent list is materialized, so the read-only unit of work can be
                    // disposed before any network call.
                    backupAgents = configUow.BackupAgents.Get();
                }

                var connStatusToUpdate = new Dictionary<string, BackupAgentConnectionStatus>();

                foreach (var backupAgent in backupAgents) {
                    try {


                        // An agent saved as Success is re-tested first, to catch agents that have
                        // since gone bad.
                        if (backupAgent.ConnectionStatus == BackupAgentConnectionStatus.Success) {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Backup Agent Id " + backupAgent.Id + " has a saved successful status");
                            var testResult = this.providerFactory.WindowsConnectionProvider.TestBackupAgentConnectionStatus(backupAgent.Id);

                            if (backupAgent.ConnectionStatus != testResult.BackupAgentConnectionStatus) {
                                UpsertConnectionStatusToUpdate(connStatusToUpdate, backupAgent.Id, testResult.BackupAgentConnectionStatus);
                                // Changing the in-memory status lets the repair block below run
                                // for the same agent in this pass. For example, a saved Success
                                // that now tests HostOffline is recorded and then repaired.
                                backupAgent.ConnectionStatus = testResult.BackupAgentConnectionStatus;
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Backup Agent Id {backupAgent.Id} has new status of {backupAgent.ConnectionStatus}");
                            }

                            // This result can be overwritten at the repair step when the status
                            // degraded.
                            UpsertBackupAgentStatus(backupAgentConnectionStatuses, backupAgent.Id, testResult);
                        }

                        if (backupAgent.ConnectionStatus != BackupAgentConnectionStatus.Success) {
                            // The old status is captured before repair because the repair call
                            // sets backupAgent.ConnectionStatus to Success itself when it
                            // succeeds.
                            var oldStatus = backupAgent.ConnectionStatus;
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Backup Agent Id {backupAgent.Id} is set to {backupAgent.ConnectionStatus}. Trying to repair.");
                            var newStatus = this.TestBackupAgentConnectionTwoWay(this.backupAgentProxyHelper, backupAgent, authenticationToken);

                            //on success 
                            if (newStatus == BackupAgentConnectionStatus.Success) {
                                updatedConnIds.Add(backupAgent.Id);
                            }

                            // Only real changes are queued for saving. A repeated
                            // FailedAuthentication, for example, writes nothing.
                            if (oldStatus != newStatus) {
                                UpsertConnectionStatusToUpdate(connStatusToUpdate, backupAgent.Id, newStatus);
                                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Backup Agent Id {backupAgent.Id} is has changed to {newStatus}.");
                            }

                            UpsertBackupAgentStatus(backupAgentConnectionStatuses, backupAgent.Id, new BackupAgentTestConnectionResult(this.agentProductVersion, newStatus));
                        }
                    } catch (EndpointNotFoundException ex) {
                        // An unreachable endpoint is recorded as HostOffline, and saved only if
                        // that differs from the stored status.
                        if (backupAgent.ConnectionStatus != BackupAgentConnectionStatus.HostOffline) {
                            UpsertConnectionStatusToUpdate(connStatusToUpdate, backupAgent.Id, BackupAgentConnectionStatus.HostOffline);
                        }

                        UpsertBackupAgentStatus(backupAgentConnectionStatuses, backupAgent.Id, new BackupAgentTestConnectionResult(this.agentProductVersion, BackupAgentConnectionStatus.HostOffline));

                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), "Backup Agent is offline", ex);
                    } catch (System.Security.Authentication.AuthenticationException ex) {
                        // Check if Local BE Agent - Possibility that Windows Credential manager store has been reset.
                        // Attempt to restore Authentication token from token file based on install credentials.
                        var newStatus = this.TestBackupAgentConnectionTwoWay(this.backupAgentProxyHelper, backupAgent, authenticationToken);
                        // TestBackupAgentConnectionTwoWay maps its own exceptions to a status, so
                        // this repair attempt inside the handler reports an outcome. That outcome
                        // is Success or FailedAuthentication here.
                        if (newStatus == BackupAgentConnectionStatus.Success) {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), "Backup Agent Failed Authentication & repaired", ex);

                            if (backupAgent.ConnectionStatus != BackupAgentConnectionStatus.Success) {
                                UpsertConnectionStatusToUpdate(connStatusToUpdate,
                                    backupAgent.Id, BackupAgentConnectionStatus.Success);
                            }

                            UpsertBackupAgentStatus(
                                backupAgentConnectionStatuses,
                                backupAgent.Id,
                                new BackupAgentTestConnectionResult(
                                    this.agentProductVersion,
                                    BackupAgentConnectionStatus.Success));
                        } else {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), "Backup Agent Failed Authentication", ex);

                            if (backupAgent.ConnectionStatus !=
                                BackupAgentConnectionStatus.FailedAuthentication) {
                                UpsertConnectionStatusToUpdate(
                                    connStatusToUpdate,
                                    backupAgent.Id,
                                    BackupAgentConnectionStatus.FailedAuthentication);
                            }

                            UpsertBackupAgentStatus(backupAgentConnectionStatuses, backupAgent.Id, new BackupAgentTestConnectionResult(this.agentProductVersion, BackupAgentConnectionStatus.FailedAuthentication));
                        }
                    } catch (CommunicationException ex) {
                        // These communication errors are only traced when the inner message
                        // matches. No status is recorded either way, so the agent is absent from
                        // the result.
                        if (ex.InnerException != null && ex.InnerException.GetBaseException().Message.Contains("is invalid or unrecognised")) {
                            this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), "Missing API Ignoring", ex);
                        }
                    } catch (AlreadyManagedException ex) {
                        // AlreadyManaged is queued even when it equals the stored status; saving
                        // it again writes the same value.
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), ex);
                        UpsertConnectionStatusToUpdate(connStatusToUpdate, backupAgent.Id, BackupAgentConnectionStatus.AlreadyManaged);
                        UpsertBackupAgentStatus(backupAgentConnectionStatuses, backupAgent.Id, new BackupAgentTestConnectionResult(this.agentProductVersion, BackupAgentConnectionStatus.AlreadyManaged));
                    } catch (Exception ex) {
                        // Other per-agent failures are traced only, and the loop continues with
                        // the next agent.
                        this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), ex);
                    }
                }

                // All changes are written in one unit of work and a single save after the loop.
                if (connStatusToUpdate.Count > 0) {
                    using (var configUow = this.providerFactory.Config.GetConfigUow(readonlyMode: false)) {
                        foreach (var status in connStatusToUpdate) {
                            configUow.BackupAgents.SetConnectionStatus(status.Key, status.Value);
                        }
                        configUow.SaveChanges();
                    }
                }

                // When every agent's in-memory status differs from the enum's zero value, which
                // also holds for an empty list, the connectivity timer is set to 600000 ms, ten
                // minutes, for both due time and period.
                if (backupAgents.All(a => a.ConnectionStatus != default(BackupAgentConnectionStatus))) {
                    hostConnectivityTimer.Change(600000, 600000);
                }
            } catch (Exception ex) {
                // A failure here still lets the sync below run for agents already repaired before
                // the failure.
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "An exception occurred in Handle Backup Agent Connectivity", ex);
            }

            // Agents repaired to Success are passed by id to the configuration sync after saving,
            // so the sync sees the updated statuses.
            if (updatedConnIds.Any()) {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(this.typeName, MethodBase.GetCurrentMethod().Name), $"{updatedConnIds.Count} Backup Agents needs to be Synced");
                this.configSync.SyncSpecificConfiguration(updatedConnIds);
            }

            return backupAgentConnectionStatuses;
        }
    }

}
