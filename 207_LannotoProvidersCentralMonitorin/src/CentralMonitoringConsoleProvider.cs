/*
 * Builds a monitoring snapshot of this agent for a central console. It optionally checks every
 * backup location, then for each configured host reports the cluster name, the latest backup and
 * offsite copy times, the licence, the connection state, and the backup and offsite copy status.
 * One config unit of work stays open for the whole build. Job state comes from the activity-state
 * database through GetJobList, which is read twice per host. A per-instance, lock-guarded count of
 * successive connection failures decides when a host stops being tested and is flagged
 * ReconnectRequired; ResetHostReconnectionStatus clears that count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Lannoto.Base.Utilities.Networking;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Activity.Cache;
using Lannoto.Contracts.Interfaces.CentralMonitoringConsole;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using FailedHostConnectionReason = Lannoto.Vmb.SharedContracts.Data.HostManagement.FailedHostConnectionReason;
using OperationControllerStatus = Lannoto.Contracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Providers.CentralMonitoringConsole
{
    /// <summary>
    /// Holds no per-call state apart from the successive-failure counts, which persist across
    /// RetrieveAgentInstance calls for the lifetime of this instance.
    /// </summary>
    public class CentralMonitoringConsoleProvider : ICentralMonitoringConsoleProvider
    {
        /// <summary>
        /// Source of every collaborator used here: config unit of work, backup location pool
        /// manager, VM summaries, licensing, connection testers and the product version.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Maps a host ID to the number of successive failed connection tests of a Windows remote
        /// agent. Keys use the default dictionary comparer and so are case-sensitive. This differs
        /// from the case-insensitive host ID matching used for jobs below. A later successful test
        /// removes the count, as does ResetHostReconnectionStatus. All access goes
        /// through a lock on this dictionary.
        /// </summary>
        private Dictionary<string, int> successiveFailureHosts;
        private const short MaxHostRetries = 3;

        /// <summary>
        /// A null providerFactory throws ArgumentNullException. A null logProvider is replaced by a
        /// BlankLogProvider, so the many Trace calls below need no null checks.
        /// </summary>
        public CentralMonitoringConsoleProvider(IProviderFactory providerFactory, ILogProvider logProvider = null)
        {
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }

            this.providerFactory = providerFactory;
            this.logProvider = logProvider ?? new BlankLogProvider();
            // Starts empty, so every non-local host is tested on the first RetrieveAgentInstance
            // call after construction.
            successiveFailureHosts = new Dictionary<string, int>();
        }

        /// <summary>
        /// Builds the result in order: instance defaults, optional backup location check, then one
        /// CmcHost per non-agent host, appended to the list in config order. Connection tests,
        /// licence verification and backup location preparation are each wrapped in try/catch. A
        /// failure there is logged or mapped to a status instead of aborting the whole snapshot.
        /// </summary>
        public CmcInstance RetrieveAgentInstance(bool checkBackupLocationsStatus, IDatabaseProvider<IActivityStateUow> activityStateDatabase)
        {
            // Created once, before any host is processed, and reused for the connection test of
            // every non-agent host.
            var hostProvider = this.providerFactory.GetVmwareHostEnvironmentProvider(this.logProvider);

            var instance = new CmcInstance();
           
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Retrieving Agent Instance");
            // The instance itself always reports Connected and this product's version, whatever
            // the per-host results turn out to be.
            instance.ConnectionStatus = CmcConnectionStatus.Connected;
            instance.VersionDetails = new VersionDetails {Version = this.providerFactory.ProductVersion};

            // Every config read below (backup locations, hosts, clusters, licences) goes through
            // this one unit of work, which is disposed only after instance.Hosts has been set.
            using (var config = this.providerFactory.Config.GetConfigUow())
            {
                // When false, BackupLocationStatus is never assigned and keeps its default value.
                if (checkBackupLocationsStatus)
                {
                    var backupLocations = config.BackupLocations.Get().ToList();
                    int connectedBackupLocations = 0;

                    foreach (var bl in backupLocations)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            $"Checking if the backup location {bl} is available");

                        try
                        {
                            // A location counts as connected only if preparing it returns without
                            // throwing. Any exception is caught and logged as "not connected",
                            // without the exception details.
                            this.providerFactory.BackupLocationPoolManager.PrepareBackupLocation(bl);

                            connectedBackupLocations++;

                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                "Backup location is connected");
                        }
                        catch
                        {
                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                "Backup location is not connected");
                        }
                    }

                    // Example: 3 locations, one of which throws, give 2 connected, so the status
                    // is Disconnected and the trace reads "1 backup locations are not connected".
                    // With no locations at all, 0 equals 0 and the status is Connected.
                    if (connectedBackupLocations == backupLocations.Count)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            "All the backup locations are connected");

                        instance.BackupLocationStatus = CmcBackupLocationStatus.Connected;
                    }
                    else
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            $"{backupLocations.Count() - connectedBackupLocations} backup locations are not connected");

                        instance.BackupLocationStatus = CmcBackupLocationStatus.Disconnected;
                    }
                }

                // Windows remote agent hosts are filtered out here, so every CmcHost in the result
                // has some other host type.
                var hosts = config.Hosts.GetHostDetailsOnly().Where(h => h.HostType != HostType.WindowsRemoteAgent).ToList();

                // Pre-sized to the host count, since exactly one CmcHost is added per host.
                var result = new List<CmcHost>(hosts.Count);
                
                foreach (var host in hosts)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Processing the Host ID {host.ID} with Server Address {host.HostAddress}");

                    // Both statuses start as NotConfigured. They keep that value unless a job
                    // match or one of the VM-result rules below replaces it.
                    CmcHost cmcHost = new CmcHost
                                          {
                                              ID = host.ID,
                                              HostName = host.HostName,
                                              HostType = host.HostType,
                                              HostLabel = host.HostLabel,
                                              HostAddress = host.HostAddress,
                                              BackupStatus = BackupStatus.NotConfigured,
                                              OffsiteCopyStatus = OffsiteCopyStatus.NotConfigured
                                          };

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Host details retrieved from Config. Retrieving Cluster Name");

                    // The cluster is looked up by the host's ClusterId, and its name is copied
                    // straight onto the CmcHost.
                    HostClusterBase thisClusterConfig = config.Clusters.Get(host.ClusterId);

                    cmcHost.ClusterName = thisClusterConfig.ClusterName;
                    
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Host Cluster is {cmcHost.ClusterName}");

                    // Materialised once per host. All the time picks and status rules below reuse
                    // this list rather than querying again.
                    var configuredVms = this.providerFactory.VirtualMachineSummaryProvider.Get(host.ID).ToList();

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"{configuredVms.Count} configured VMs have been retrieved for this Host");

                    // Only VMs with a primary backup location pool count for backups. The "last
                    // attempted" and "last successful" picks are made separately and may come from
                    // different VMs.
                    VirtualMachineSummary configuredVmWithLastBackup = configuredVms
                        .Where(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId))
                        .OrderByDescending(x => x.LastAttemptedBackupTime).FirstOrDefault();

                    // If LastBackupTime is a nullable DateTime, as its HasValue use further down
                    // implies, descending order puts VMs without a value last. A VM that has a
                    // successful backup time is therefore picked before one that has none.
                    VirtualMachineSummary configuredVmWithLastSuccessfulBackup = configuredVms
                        .Where(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId))
                        .OrderByDescending(x => x.LastBackupTime).FirstOrDefault();

                    if (configuredVmWithLastBackup != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Last Backup Time: {configuredVmWithLastBackup.LastAttemptedBackupTime}");

                        cmcHost.LastBackupTime = configuredVmWithLastBackup.LastAttemptedBackupTime;
                    }

                    if (configuredVmWithLastSuccessfulBackup != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Last Successful Backup Time: {configuredVmWithLastSuccessfulBackup.LastBackupTime}");

                        cmcHost.LastSuccessfulBackupTime = configuredVmWithLastSuccessfulBackup.LastBackupTime;
                    }

                    // Offsite-copy VMs are those whose secondary pool ID collection is non-null
                    // and non-empty. The same test is repeated in every offsite rule below.
                    VirtualMachineSummary configuredVmWithLastOffsiteCopy = configuredVms.Where(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any())
                        .OrderByDescending(x => x.LastAttemptedOffsiteCopyTime)
                        .FirstOrDefault();

                    VirtualMachineSummary configuredVmWithLastSuccessfulOffsiteCopy = configuredVms.Where(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any())
                        .OrderByDescending(x => x.LastOffsiteCopyTime)
                        .FirstOrDefault();

                    if (configuredVmWithLastOffsiteCopy != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Last Offsite Copy Time: {configuredVmWithLastOffsiteCopy.LastAttemptedOffsiteCopyTime}");

                        cmcHost.LastOffsiteCopyTime = configuredVmWithLastOffsiteCopy.LastAttemptedOffsiteCopyTime;
                    }

                    if (configuredVmWithLastSuccessfulOffsiteCopy != null)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Last Successful Offsite Copy Time: {configuredVmWithLastSuccessfulOffsiteCopy.LastOffsiteCopyTime}");

                        cmcHost.LastSuccessfulOffsiteCopyTime = configuredVmWithLastSuccessfulOffsiteCopy.LastOffsiteCopyTime;
                    }

                    // The licence record is stored on the host as read from config. It is replaced
                    // only when verification below completes.
                    var licenseKey = config.Licenses.Get(host.LicenseKeyId, true);

                    cmcHost.LicenseDetails = licenseKey;

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"License Details for LicenseKeyId {host.LicenseKeyId} retrieved");

                    try
                    {
                        // TestMode licences and missing licences skip verification and stay as
                        // read. If VerifyLicenseKey throws, the config copy is also kept and the
                        // exception is only traced.
                        if (cmcHost.LicenseDetails != null && cmcHost.LicenseDetails.Edition != LicenseKeyEdition.TestMode)
                        {
                            this.providerFactory.LicensingProvider.VerifyLicenseKey(cmcHost.LicenseDetails.SignedLicenseKey,
                                cmcHost.LicenseDetails.Deactivated, cmcHost.LicenseDetails.DeactivationDate, out LicenseDetails validatedLicense, out var licenseValidationFailureReason);
                            // The verified licence overwrites the config copy. The validation
                            // failure reason is not copied onto the host.
                            cmcHost.LicenseDetails = validatedLicense;
                        }
                    }
                    catch (Exception err)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), $"Could not verify the license key", err);
                    }

                    // A host whose address is one of this machine's own is reported as connected
                    // without any connection test. Its failure count is neither read nor changed.
                    if (Lannoto.Base.Utilities.Networking.NetworkingUtilities.IsLocalIpAddress(host.HostAddress))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                            $"This host is a local host and therefore it is connected");

                        cmcHost.FailedHostConnectionReason = FailedHostConnectionReason.Unknown;
                        cmcHost.VersionDetails = new VersionDetails { Version = this.providerFactory.ProductVersion };
                    }
                    else
                    {
                        // The lock covers the count check, the connection test and the count
                        // update together. Tests of non-local hosts are therefore serialised
                        // across concurrent callers, and check and update cannot interleave.
                        lock (this.successiveFailureHosts)
                        {
                            // True when the host has no count or a count below 3. Example: a count
                            // of 2 still runs the test, while a count of 3 skips to the else
                            // branch.
                            if ((this.successiveFailureHosts.ContainsKey(host.ID) && this.successiveFailureHosts[host.ID] < 3) || !this.successiveFailureHosts.ContainsKey(host.ID))
                            {
                                // Starts as a fresh response, so if the agent test throws, only
                                // the failure reason set in the catch differs from its defaults.
                                HostConnectionResponse connectionResponse = new HostConnectionResponse();
                                
                                if (host.HostType == HostType.WindowsRemoteAgent)
                                {
                                    try
                                    {
                                        // Only exceptions from a Windows remote agent test add to
                                        // the failure count. A test that returns normally, even
                                        // with a failure reason, clears the count.
                                        connectionResponse = this.providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);
                                        this.successiveFailureHosts.Remove(host.ID);

                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                            "Call to Sub Agent succeeded");
                                    }
                                    catch (Exception ex)
                                    {
                                        // The first exception stores 1. Each later one
                                        // pre-increments inside the trace call, so three
                                        // exceptions in a row give 1, 2, 3. At 3 the next snapshot
                                        // stops testing and flags the host.
                                        if (!this.successiveFailureHosts.ContainsKey(host.ID))
                                        {
                                            this.successiveFailureHosts.Add(host.ID, 1);
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                                $"Adding HostID: {host.ID} to Successive Failure Hosts List");
                                        }
                                        else
                                        {
                                            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                                string.Format("Setting Successive Failure of HostID: {0} to {1}", host.ID, ++this.successiveFailureHosts[host.ID]));
                                        }

                                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                            "Call to Sub Agent failed", ex);

                                        // The thrown exception is turned into NoResponse on the
                                        // response object, so the host still gets a reason and a
                                        // version below.
                                        connectionResponse.FailedHostConnectionReason = Contracts.Data.HostManagement.FailedHostConnectionReason.NoResponse;
                                    }

                                    // The two FailedHostConnectionReason enums come from different
                                    // namespaces. The cast maps by underlying numeric value, so
                                    // their members must keep matching values.
                                    cmcHost.FailedHostConnectionReason = (FailedHostConnectionReason)connectionResponse.FailedHostConnectionReason;
                                    // For agents the reported version comes from the response.
                                    // After an exception it is whatever the freshly constructed
                                    // response holds.
                                    cmcHost.VersionDetails = new VersionDetails { Version = connectionResponse.Version };
                                }
                                else
                                {
                                    // Definitely assigned on both paths: by the out parameter when
                                    // the test returns, or by the catch when it throws.
                                    FailedHostConnectionReason failedConnectionReason;

                                    try
                                    {
                                        // The host itself is tested by default. Hosts set to use
                                        // the management server connection have the vCenter
                                        // connection tested instead.
                                        ConnectionsToTest testConnection = ConnectionsToTest.HostToTest;
                                        if (host.UseManagementServerConnection)
                                        {
                                            testConnection = ConnectionsToTest.VCenterToTest;
                                        }

                                        hostProvider.TestHostConnection(host, testConnection, out var configNeedsUpdating, out var licenseNeedsUpdating, out failedConnectionReason, out var productVersion);
                                    }
                                    catch (Exception)
                                    {
                                        // For non-agent hosts, an exception becomes NoResponse
                                        // but is never counted. These hosts are therefore never
                                        // flagged for reconnection.
                                        failedConnectionReason = FailedHostConnectionReason.NoResponse;
                                    }

                                    cmcHost.FailedHostConnectionReason = failedConnectionReason;
                                    // Non-agent hosts report this product's version, not a version
                                    // obtained from the host.
                                    cmcHost.VersionDetails = new VersionDetails { Version = this.providerFactory.ProductVersion };
                                }
                            }
                            else
                            {
                                // Reached only when the count is 3 or more. The host is not
                                // tested, and FailedHostConnectionReason keeps its default value.
                                if (this.successiveFailureHosts.ContainsKey(host.ID) && this.successiveFailureHosts[host.ID] >= 3)
                                {
                                    cmcHost.ReconnectRequired = true;
                                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                        $"Setting HostID: {host.ID} to ReconnectRequired");
                                    // An empty version string marks a flagged host. It stays this
                                    // way until a ResetHostReconnectionStatus call removes the
                                    // count.
                                    cmcHost.VersionDetails = new VersionDetails { Version = string.Empty };
                                }
                            }
                        }
                    }

                    // Despite the names, activeJobContainers holds Processing jobs and activeJobs
                    // holds Pending jobs. Both lists are read again for every host, so a job that
                    // changes state between the two reads can appear in neither list or in both.
                    var activeJobContainers = GetJobList(activityStateDatabase, false);

                    var activeJobs = GetJobList(activityStateDatabase, true);

                    bool hostAlreadyBackupChecked = false;

                    // Pending jobs are checked first. Only the first matching backup job for this
                    // host matters, because the loop breaks on it.
                    lock (activeJobs)
                    {
                        foreach (var pendingJob in activeJobs)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Pending JobID: {0}: Type: {1}: Result: {2}",
                                new object[]
                                    {
                                        pendingJob.ID,
                                        pendingJob.JobOperationType.ToString(),
                                        pendingJob.OperationResult
                                            .ToString()
                                    });

                            // Job host IDs are compared case-insensitively, so "Host1" and "HOST1"
                            // match.
                            if (pendingJob.JobOperationType == JobOperationType.Backup && pendingJob.HostId.Equals(host.ID, StringComparison.OrdinalIgnoreCase))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A pending backup is currently in progress");
                                cmcHost.BackupStatus = BackupStatus.BackupQueued;
                                hostAlreadyBackupChecked = true;
                                break;
                            }
                        }
                    }

                    // This loop runs even when a pending match was found. A processing backup
                    // therefore overrides BackupQueued with BackupInProgress. Example: one queued
                    // and one running backup for the host give BackupInProgress.
                    lock (activeJobContainers)
                    {
                        foreach (var activeJob in activeJobContainers)
                        {
                            
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Active JobID: {0}: Type: {1}: Result: {2}",
                                new object[]
                                    {
                                        activeJob.ID,
                                        activeJob.JobOperationType.ToString(),
                                        activeJob.OperationResult
                                            .ToString()
                                    });

                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Listing complete");

                            if (activeJob.JobOperationType == JobOperationType.Backup && activeJob.HostId.Equals(host.ID, StringComparison.OrdinalIgnoreCase))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "An active backup is currently in progress");
                                cmcHost.BackupStatus = BackupStatus.BackupInProgress;
                                hostAlreadyBackupChecked = true;
                                break;
                            }
                        }
                    }

                    // A queued or running backup job takes precedence over the result-based rules.
                    // When there is no such job, the status comes only from the last results of
                    // backup-configured VMs.
                    if (!hostAlreadyBackupChecked)
                    {
                        // TrueForAll on an empty list returns true, so at least one
                        // backup-configured VM is required; otherwise the status stays
                        // NotConfigured.
                        if (configuredVms.Any(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId)) && configuredVms.Where(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId)).ToList().TrueForAll(
                            x => x.LastBackupResult == BaseResult.Success))
                        {
                            // Staleness uses the local clock. Example: a successful backup 49
                            // hours ago exceeds 48 and makes the host StaleBackup. VMs without a
                            // LastBackupTime are never stale.
                            if (configuredVms.Any(x =>
                                !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) &&
                                x.LastBackupTime.HasValue && (DateTime.Now.Subtract(x.LastBackupTime.Value).TotalHours > 48)))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A stale backup older than 48 hours has been detected");

                                cmcHost.BackupStatus = BackupStatus.StaleBackup;
                            }
                            else
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "The last backups for all VMs are successful");

                                cmcHost.BackupStatus = BackupStatus.Success;
                            }
                        }
                        else
                        {
                            // When not all VMs succeeded, three independent checks run in order
                            // and each later match overwrites the earlier one. The precedence is
                            // BackupError over BackupWarning over NotBackedUp. If none matches,
                            // the status stays NotConfigured.
                            if (configuredVms.Any(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) && String.IsNullOrEmpty(x.LastBackupLocation)))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A non-backed up configured VM has been detected");

                                // A configured VM with no last backup location has never completed
                                // a backup to a location, so it counts as not backed up.
                                cmcHost.BackupStatus = BackupStatus.NotBackedUp;
                            }

                            if (configuredVms.Any(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) && x.LastBackupHasWarnings))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "One or more backup warnings have been detected");

                                cmcHost.BackupStatus = BackupStatus.BackupWarning; 
                            }

                            // Example: one VM with warnings and another whose last result is
                            // Failed ends as BackupError, because this check runs last.
                            if (configuredVms.Any(x => !String.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId) && x.LastBackupResult == BaseResult.Failed))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "One or more backup errors have been detected");

                                cmcHost.BackupStatus = BackupStatus.BackupError;
                            }
                        }
                    }

                    bool hostAlreadyOffsiteCopyChecked = false;

                    // Same precedence as for backups: a pending offsite copy gives
                    // OffsiteCopyQueued, and the processing loop that follows can override it with
                    // OffsiteCopyInProgress.
                    lock (activeJobs)
                    {
                        foreach (var pendingJob in activeJobs)
                        {
                            if (pendingJob.JobOperationType == JobOperationType.OffsiteCopy && pendingJob.HostId.Equals(host.ID, StringComparison.OrdinalIgnoreCase))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A pending offsite copy is currently in progress");
                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.OffsiteCopyQueued;
                                hostAlreadyOffsiteCopyChecked = true;
                                break;
                            }
                        }
                    }

                    lock (activeJobContainers)
                    {
                        foreach (var activeJob in activeJobContainers)
                        {
                            if (activeJob.JobOperationType == JobOperationType.OffsiteCopy && activeJob.HostId.Equals(host.ID, StringComparison.OrdinalIgnoreCase))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "An active offsite copy is currently in progress");
                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.OffsiteCopyInProgress;
                                hostAlreadyOffsiteCopyChecked = true;
                                break;
                            }
                        }
                    }

                    // When no queued or running offsite copy job exists, the status is derived
                    // only from VMs with secondary pools, using the same rules and the same
                    // 48-hour limit as backups.
                    if (!hostAlreadyOffsiteCopyChecked)
                    {
                        // An empty set of offsite-configured VMs also passes TrueForAll, so at
                        // least one such VM is required; otherwise the status stays NotConfigured.
                        if (configuredVms.Any(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any()) && configuredVms.Where(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any()).ToList().TrueForAll(
                            x => x.LastOffsiteCopyResult == BaseResult.Success))
                        {
                            if (configuredVms.Any(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() &&
                                x.LastOffsiteCopyTime.HasValue && (DateTime.Now.Subtract(x.LastOffsiteCopyTime.Value).TotalHours > 48)))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A stale offsite copy older than 48 hours has been detected");

                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.StaleOffsiteCopy;
                            }
                            else
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "The last offsite copies for all VMs are successful");

                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.Success;
                            }
                        }
                        else
                        {
                            // The checks run in order with later matches winning: not copied, then
                            // warning, then error. If none matches, the status stays
                            // NotConfigured.
                            if (configuredVms.Any(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() && String.IsNullOrEmpty(x.LastOffsiteCopyLocation)))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "A non-backed up offsite copy configured VM has been detected");

                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.NotOffsiteCopied;
                            }

                            if (configuredVms.Any(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() && x.LastOffsiteHasWarnings))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "One or more offsite copy warnings have been detected");

                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.OffsiteCopyWarning;
                            }

                            if (configuredVms.Any(x => x.BackupLocationsSummary.SecondaryBackupLocationPoolIds != null && x.BackupLocationsSummary.SecondaryBackupLocationPoolIds.Any() && x.LastOffsiteCopyResult == BaseResult.Failed))
                            {
                                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                                    "One or more offsite copy errors have been detected");

                                cmcHost.OffsiteCopyStatus = OffsiteCopyStatus.OffsiteCopyError; 
                            }
                        }
                    }

                    // Added only after both statuses are final, so the list order follows the
                    // config host order.
                    result.Add(cmcHost);

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Host has been added to the list");
                }

              
                // Set inside the using block, while the config unit of work is still open, and
                // before the snapshot is returned.
                instance.Hosts = result;

                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "The instance hosts have been set");
            }

            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Agent Instance Retrieved");

            return instance;
        }

        /// <summary>
        /// Returns the jobs behind the activity-state entries, Pending ones when pending is true
        /// and Processing ones otherwise. Manually triggered jobs are always excluded, so a manual
        /// backup never shows as queued or in progress. The unit of work and context are disposed
        /// before filtering, which works because Get returns a materialised list.
        /// </summary>
        private List<SlimJob> GetJobList(IDatabaseProvider<IActivityStateUow> activityStateDatabase, bool pending)
        {
            List<ProgressContainer> activeJobContainers;

            // A new context and unit of work are opened for every call, so each call reads a
            // separate snapshot of the activity state.
            using (var context = activityStateDatabase.DbContext)
            {
                using (var uow = context.Object.CreateUnitOfWork(true))
                {
                    activeJobContainers = uow.ActivityState.Get();
                }
            }

            // Example: a scheduled Pending job is returned when pending is true. A scheduled
            // Processing job is returned when pending is false. A Manual job in either status is
            // never returned.
            return (pending ? activeJobContainers.Where(w => w.Job.TriggerType != TriggerType.Manual && w.Status == OperationControllerStatus.Pending) : activeJobContainers.Where(w => w.Job.TriggerType != TriggerType.Manual && w.Status == OperationControllerStatus.Processing)).Select(x => x.Job).ToList();
        }

        /// <summary>
        /// Clears a host's successive-failure count, so the next RetrieveAgentInstance tests the
        /// host again instead of flagging it ReconnectRequired. An ID with no count, including one
        /// differing only in case, leaves the dictionary unchanged.
        /// </summary>
        public void ResetHostReconnectionStatus(string hostId)
        {
            // Uses the same lock as the connection-test block, so a reset cannot land between
            // another caller's count check and its count update.
            lock (this.successiveFailureHosts)
            {
                if (this.successiveFailureHosts.ContainsKey(hostId))
                {
                    this.successiveFailureHosts.Remove(hostId);
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Removed HostID: {hostId} from Failure List");
                }
            }

        }
    }
}
