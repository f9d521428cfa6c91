/*
 * Implements the agent's VM summary, discovery, SMA status and subscription-license polling
 * operations. CheckSmaStatus reads the license of each configured host, settles Spla, Trial and
 * Starter licenses locally, and gathers Server, Ultimate and IndependentHyperV keys for one expiry
 * check. It writes the expiry results through a config unit of work, sends notifications on set
 * day counts, and queues every collected status as one callback. Discovery goes through
 * DiscoverAndInsertVirtualMachines, which an override file can skip for background runs and which
 * fires a configuration update when the provider reports changes. A timer handler polls for a new
 * subscription license until one is found or a finish time passes, updating shared flags under a
 * lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Notifications;
using Lannoto.Contracts.Data.Replication;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Support;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.Metrics;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using CannotUseLicenseKeyReason = Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts, IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport, IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications, IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations, IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings, IAgentProfileMigration
    {
        private void CheckSmaStatus()
        {
            try
            {
                var methodLabel = logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name);

                logProvider.Trace(methodLabel, "SMA Status Check: Starting...");
                var response = new List<SmaStatusDetails>();

                // The false argument is passed straight to ConfigGetHostsBase; hosts is enumerated
                // twice, once for the count and once in the loop below.
                var hosts = ConfigGetHostsBase(false).ReturnData;
                // With no hosts at all, one active status with an empty host ID and the default 30
                // days is reported. The foreach below then does nothing and smaLicenses stays
                // empty, so only this entry is queued.
                if (hosts.Count() < 1)
                {
                    response.Add(GenerateValidSmaStatusDetails(string.Empty));
                }

                var smaLicenses = new List<SmaLicenseApBrief>();
                var licenseKeyHostDict = new Dictionary<string, List<IHost>>();
                var licenseKeyHostIdDict = new Dictionary<string, List<string>>();
                foreach (var host in hosts)
                {
                    // A failed lookup or a null license response falls to the else branch at the
                    // end of the loop, which marks the host inactive with DaysLeft -1.
                    if (GetLicenseDetailsForHost(host.ID, true, out var licenseResponse,
                            out var cantUseLicenseReason).ReturnResult == ServiceReturnResult.Success && licenseResponse != null)
                    {
                        //only SerialNumber or VMB license keys (any edition) are checked against sma subscriptions
                        if ((!licenseResponse.Spla && !licenseResponse.Spla2) && (licenseResponse.Edition == LicenseKeyEdition.Server || licenseResponse.Edition == LicenseKeyEdition.Ultimate || licenseResponse.Edition == LicenseKeyEdition.IndependentHyperV))
                        {
                            // Hosts are grouped by license key. A key gets its ID entry and its
                            // single SmaLicenseApBrief only the first time it is seen, so the
                            // expiry check receives each key once.
                            if (licenseKeyHostDict.ContainsKey(licenseResponse.LicenseKey))
                            {
                                licenseKeyHostDict[licenseResponse.LicenseKey].Add(host);
                            }
                            else
                            {
                                licenseKeyHostDict.Add(licenseResponse.LicenseKey, new List<IHost> { host });
                                if (licenseKeyHostIdDict.ContainsKey(licenseResponse.LicenseKey))
                                {
                                    licenseKeyHostIdDict[licenseResponse.LicenseKey].Add(host.ID);
                                }
                                else
                                {
                                    licenseKeyHostIdDict.Add(licenseResponse.LicenseKey, new List<string> { host.ID });
                                }

                                smaLicenses.Add(new SmaLicenseApBrief { LicenseId = licenseResponse.LicenseKey });
                            }
                        }
                        else
                        {
                            //non SerialNumber license keys (any edition) will pass as sma Active
                            if (licenseResponse.Spla || licenseResponse.Spla2)
                            {
                                // Spla keys count as active with 30 days, whatever their edition.
                                // The edition checks below still run, so a Spla Trial host gets
                                // both an active and an inactive entry.
                                response.Add(GenerateValidSmaStatusDetails(host.ID));
                            }

                            // SMA trial edition specific checks
                            if (licenseResponse.Edition == LicenseKeyEdition.Trial)
                            {
                                response.Add(GenerateInvalidSmaStatusDetails(host.ID));
                            }
                            else if (licenseResponse.Edition == LicenseKeyEdition.Starter)
                            {
                                // TimeSpan.Days truncates toward zero, and the +1 counts the
                                // current day. An expiry 2.5 days ahead gives 2 + 1 = 3. One 12
                                // hours past gives 0 + 1 = 1, still active. One 1.5 days past
                                // gives -1 + 1 = 0, inactive. A null ExpiryDate makes .Value
                                // throw, and the outer catch only traces it, so no callback is
                                // queued for that run.
                                var expiryDaysLeft = (licenseResponse.ExpiryDate.Value - DateTime.Now).Days + 1;
                                // Azure Stack HCI hosts with an HCI trial end date are counted
                                // against that date instead, using the same +1 rule.
                                if (host.IsAzureStackHci == true && licenseResponse.HciTrialEndDate != null)
                                {
                                    expiryDaysLeft = (licenseResponse.HciTrialEndDate.Value - DateTime.Now).Days + 1;
                                }
                                if (expiryDaysLeft > 0)
                                {
                                    response.Add(GenerateValidSmaStatusDetails(host.ID, expiryDaysLeft));
                                }
                                else
                                {
                                    response.Add(GenerateInvalidSmaStatusDetails(host.ID, expiryDaysLeft));
                                }

                                // Proxmox trial license automatic cleanup
                                var licenseKey = licenseResponse.LicenseKey;
                                // A Starter key with this prefix on a host whose HostType is not
                                // Proxmox is removed from that host. The host is reloaded by ID
                                // before it is passed to UnassignLicenseKeyFromHost.
                                if (licenseKey.StartsWith("TRIALProxmox") && host.HostType != HostType.Proxmox)
                                {
                                    var hostResult = ConfigGetHostBase(host.ID);
                                    UnassignLicenseKeyFromHost(hostResult.ReturnData);
                                }
                            }
                        }
                    }
                    else
                    {
                        response.Add(GenerateInvalidSmaStatusDetails(host.ID));
                    }
                }

                SmaLicenseCheckResultApBrief smaStatus = null;
                // UTC is taken once, so every license in this pass is compared with the same
                // instant.
                var currentTime = DateTime.UtcNow;

                if (smaLicenses.Any())
                {
                    // SafeSmaExpiryCheck fills smaStatus through its out parameter with one entry
                    // per license and one RenewalUrl shared by all of them.
                    SafeSmaExpiryCheck(smaLicenses, out smaStatus);
                    smaStatus.Licenses.OrderByDescending(x => x.ExpiryDate ?? DateTime.MinValue);

                    var notificationSmaStatusDetails = new List<SmaStatusDetails>();
                    using (var uow = providerFactory.Config.GetConfigUow(false))
                    {
                        foreach (var license in smaStatus.Licenses)
                        {
                            // The second argument is true exactly when an expiry date came back.
                            // The date and renewal URL are stored against the key.
                            uow.Licenses.UpdateSma(license.LicenseId, license.ExpiryDate != null, license.ExpiryDate, smaStatus.RenewalUrl);

                            // Each license's status is copied to every host ID recorded under that
                            // key in licenseKeyHostIdDict.
                            foreach (var hostId in licenseKeyHostIdDict[license.LicenseId])
                            {
                                // A null expiry gives an inactive status with DaysLeft 30.
                                // Otherwise DaysLeft is the truncated day count, so an expiry 10
                                // days 5 hours ahead gives Active true and DaysLeft 10.
                                var smaStatusDetails = new SmaStatusDetails
                                {
                                    HostId = hostId,
                                    LicenseId = license.LicenseId,
                                    Active = license.ExpiryDate != null && license.ExpiryDate > currentTime,
                                    DaysLeft = license.ExpiryDate == null ? 30 : (int)(license.ExpiryDate.Value - currentTime).Days,
                                    RenewalUrl = smaStatus.RenewalUrl
                                };

                                //notifications for expired(30 days ago), paused(today) and renewed(30 days left)
                                if ((!smaStatusDetails.Active && smaStatusDetails.DaysLeft == -30)
                                    || (!smaStatusDetails.Active && smaStatusDetails.DaysLeft == 0)
                                    || (smaStatusDetails.Active && smaStatusDetails.DaysLeft == 30))
                                {
                                    notificationSmaStatusDetails.Add(smaStatusDetails);
                                }

                                response.Add(smaStatusDetails);
                            }
                        }

                        // All UpdateSma changes are saved in one call after every license has been
                        // processed.
                        uow.SaveChanges();
                    }

                    if (notificationSmaStatusDetails.Any())
                    {
                        // Notifications go out after the unit of work is disposed. The
                        // key-to-hosts map is passed along with the details.
                        providerFactory.NotificationProvider.SendSmaNotification(notificationSmaStatusDetails, licenseKeyHostDict);
                    }
                }

                // The callback carries every status gathered above: local Spla, Trial and Starter
                // results, failed lookups, and per-host results from the expiry check.
                providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.SmaStatusCallback, response), true);
            }
            catch (Exception exc)
            {
                // Any exception is traced and swallowed, so a failing run queues no callback and
                // the caller gets no signal.
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), exc);
            }
        }

        /// <summary> Attempts to discover new VMs in the hyper-v, esxi or proxmox host </summary>
        private void DiscoverUnconfiguredVms()
        {
            SortedList<string, ErrorMessage> hostErrors;
            // Runs as a background discovery (isManuallyTriggered false), so the
            // DisableBackgroundInfrastructureRefresh override can skip it, and VM names in config
            // may be updated. The ServiceReturn is ignored, so a mapped error is not traced here.
            DiscoverAndInsertVirtualMachines(new List<string>(), out hostErrors, true, false);

            // Each host's error items are traced one host at a time; discovery still counts as
            // done.
            foreach (var hostError in hostErrors)
            {
                Tracer.Error("Error while discovering unconfigured vms.", hostError.Value.Items, this);
            }
        }

        private static readonly byte[] entropyKey = Encoding.UTF8.GetBytes("ENTROPY_KEY_PLACEHOLDER");

        /// <summary>
        /// Builds an active status with no license ID. Callers pass daysLeft only for Starter
        /// licenses; otherwise it defaults to 30.
        /// </summary>
        private SmaStatusDetails GenerateValidSmaStatusDetails(string hostId, int daysLeft = 30)
        {
            return new SmaStatusDetails
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = true,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.vendor.example/compare"
            };
        }

        /// <summary>
        /// The inactive counterpart; DaysLeft defaults to -1 unless a Starter expiry count is
        /// given.
        /// </summary>
        private SmaStatusDetails GenerateInvalidSmaStatusDetails(string hostId, int daysLeft = -1)
        {
            return new SmaStatusDetails
            {
                HostId = hostId,
                LicenseId = string.Empty,
                Active = false,
                DaysLeft = daysLeft,
                RenewalUrl = "https://www.vendor.example/compare"
            };
        }

        /// <summary>
        /// this method will only retrieve necessary info for current state of VM summary, no query to hosts
        /// </summary>
        public List<Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary> GetVirtualMachineSummaryView()
        {
            try
            {
                // Reads the provider's stored summaries only, with no host queries. ToList copies
                // them into the returned list.
                return providerFactory.VirtualMachineSummaryProvider.Get(false).ToList();
            }
            catch (Exception e)
            {
                // Failures are traced at Info level, and callers get an empty list instead of an
                // exception.
                Tracer.Info(string.Empty, e, this);
                return new List<Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary>();
            }
        }

        public IEnumerable<VirtualMachineBase> GetVirtualMachine()
        {
            using (var uow = providerFactory.Config.GetConfigUow())
            {
                // The result is returned from inside the using block, so the unit of work is
                // disposed as the method returns.
                return uow.VirtualMachines.GetVirtualMachinesBase();
            }
        }

        public VirtualMachineBase GetVirtualMachineBase(ClusterVmIdentifier clusterVmIdentifier)
        {
            try
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    return uow.VirtualMachines.GetVirtualMachineBase(clusterVmIdentifier);
                }
            }
            catch (Exception e)
            {
                // Any lookup failure is traced and turned into null, so callers cannot tell a
                // missing VM from an error.
                Tracer.Info(string.Empty, e, this);
                return null;
            }
        }

        public IEnumerable<Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary> GetVirtualMachineSummary(List<ClusterVmIdentifier> clusterVmIdentifiers = null)
        {
            // A null identifier list is passed to the provider unchanged.
            return providerFactory.VirtualMachineSummaryProvider.Get(clusterVmIdentifiers, false);
        }

        public IEnumerable<Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary> GetVirtualMachineSummaryByHostId(string hostId)
        {
            return providerFactory.VirtualMachineSummaryProvider.Get(hostId, false);
        }

        public ServiceReturn DiscoverAndInsertVirtualMachines(List<string> hostIds, out SortedList<string, ErrorMessage> hostErrors, bool updateVmNamesInConfig, bool isManuallyTriggered)
        {
            // hostErrors is assigned first so the out parameter is set on the override early
            // return too.
            hostErrors = new SortedList<string, ErrorMessage>();

            // Only background runs honour the override file; manual runs always proceed. A skipped
            // run still reports Success.
            if (!isManuallyTriggered && overrideProvider.GetOverrides().DisableBackgroundInfrastructureRefresh.FileExists())
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "DisableBackgroundInfrastructureRefresh as the override is present");
                return Response.Map(ServiceReturnResult.Success);
            }

            try
            {
                // The provider returns true when discovery changed something. Only then are
                // configuration listeners triggered.
                if (providerFactory.VirtualMachineSummaryProvider.DiscoverLiveVirtualMachines(hostIds, out hostErrors, updateVmNamesInConfig))
                {
                    OnConfigurationUpdateTrigger();
                }
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (DiscoveryAlreadyInProgressException dalip)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_606", dalip));
            }
            catch (Exception ex)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_172", ex));
            }
        }

        public List<Lannoto.Contracts.Data.HostManagement.InfrastructureSummary> GetInfrastructureSummary()
        {
            return providerFactory.VirtualMachineSummaryProvider.GetInfrastructure();
        }

        public ServiceReturn GetActiveInstantBoots(string sessionToken, out List<Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot> activeInstantBoots)
        {
            activeInstantBoots = null;

            try
            {
                // The session token is checked before the provider is used. On an invalid token,
                // activeInstantBoots stays null and ApiKeyNotValid is returned.
                if (!VerifySessionToken(sessionToken))
                {
                    return Response.Map(ServiceReturnResult.ApiKeyNotValid, new Exception("ALTERR_AGENTSERVICE_446"));
                }

                activeInstantBoots = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoots();
                return Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Response.Map(ServiceReturnResult.Error, new Exception("ALTERR_AGENTSERVICE_443", e));
            }
        }

        public List<ImmutableBackupLocationAtRisk> GetImmutableBackupLocationsAtRisk()
        {
            var virtualMachineSummaries = providerFactory.VirtualMachineSummaryProvider.GetVirtualMachineSummariesAtRisk();
            // With no VM summaries at risk this returns null, not an empty list, and no unit of
            // work is opened.
            if (virtualMachineSummaries.Count == 0)
                return null;

            using (var uow = providerFactory.Config.GetConfigUow())
            {
                // The at-risk summaries are passed in so the backup location lookup can match
                // locations against those VMs.
                return uow.BackupLocations.GetImmutableBackupLocationsAtRisk(virtualMachineSummaries);
            }
        }

        public bool DiscoveryInProgress => providerFactory.VirtualMachineSummaryProvider.DiscoveryInProgress;

        #region Connectivity Test

        private static readonly object testEncryptionKeyRateSyncRoot = new object();
        /// <summary>
        /// Pairs a window end time with a counter. It starts at zero with the window end set to the
        /// time the type is initialized.
        /// </summary>
        private static (DateTime validUntil, int counter) testEncryptionKeyRateCount = (DateTime.Now, 0);
        private static readonly object ConnectivityTestLock = new object();

        #endregion

        #region newSubscriptionLicenseCheckTimer

        private void Timer_newSubscriptionLicenseCheckTimer(object source, System.Timers.ElapsedEventArgs e)
        {
            CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
            try
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Checking for a new subscription license.");
                // The timer is stopped before validating so a slow validation cannot overlap the
                // next tick. The finally block decides whether it restarts.
                newSubscriptionLicenseCheckTimer.Stop();
                // An empty key, zero VMs and an Unknown hypervisor are passed as the request. The
                // returned license is kept in the shared field even when its key is empty.
                newSubscriptionLicense = providerFactory.LicensingProvider.ValidateSubscriptionLicense(new ValidateLicenseDetails() { LicenseKey = string.Empty, VMsBackedUp = 0, HypervisorType = HypervisorType.Unknown }, out cannotUseLicenseKeyReason);
                // Availability is flagged only for a non-null license with a non-empty key.
                if (newSubscriptionLicense != null && !string.IsNullOrEmpty(newSubscriptionLicense.LicenseKey))
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Found new subscription license with key '{newSubscriptionLicense.LicenseKey}'");
                    newSubscriptionLicenseAvailable = true;
                }
            }
            catch (LicenseDoesNotExistException)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"No new subscription license available");
            }
            catch (Exception ex)
            {
                // cannotUseLicenseKeyReason is declared outside the try so it can be logged here
                // with whatever value validation set before it threw.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Check for new subscription license failed with indicated reason {cannotUseLicenseKeyReason}", ex);
            }
            finally
            {
                lock (newSubscriptionLicenseCheckLocker)
                {
                    // Polling continues only while no license has been found and UTC time has not
                    // passed the finish time. With a 10:00 finish, a miss at 09:59 re-enables the
                    // timer and a miss at 10:01 stops it. The running flag and Enabled are set
                    // together under the lock.
                    newSubscriptionLicenseCheckRunning = !newSubscriptionLicenseAvailable && DateTime.UtcNow <= newSubscriptionLicenseCheckFinishTime;
                    newSubscriptionLicenseCheckTimer.Enabled = newSubscriptionLicenseCheckRunning;
                }
            }
        }
        #endregion

        public IEnumerable<Vmb.SharedContracts.Data.Config.HostBase> GetAgentsForUpgrade()
        {
            // Locking on the service instance serializes concurrent upgrade queries with any other
            // code that locks the same instance.
            lock (this)
            {
                using (var uow = providerFactory.Config.GetConfigUow())
                {
                    // ToArray materializes the filtered hosts before the unit of work is disposed.
                    return uow.Hosts.GetBase().Where(x => NeedsUpgrade(x)).ToArray();
                }
            }
        }

        private bool NeedsUpgrade(Vmb.SharedContracts.Data.Config.HostBase w)
        {
            // The local host is never listed. Any other host qualifies when its Version string
            // differs from agentProductVersion by ordinal comparison, so a null Version counts as
            // different from a non-null product version.
            return !w.IsLocalHost() && !string.Equals(w.Version, agentProductVersion);
        }
    }
}
