/*
 * Runs licence and host housekeeping for the agent against the configuration store. Each task
 * opens short-lived config units of work: read-only ones pass true and ones that save pass false.
 * Template subscriptions nearing expiry get a renewal link, are grouped by technical contact for
 * one notification each, and are then flagged as notified. Active licences are checked against the
 * licensing provider's blacklist, trial Proxmox licences are unassigned from hosts and deleted,
 * and per-host OS details are sent to an allowed-operation service whose answers are cached on
 * each managing backup agent. The four task methods catch and trace their own exceptions.
 */
using System;
using System.Reflection;
using System.Web.Http;
using Lannoto.Base.Security;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Replication;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Providers.Ssh;
using Lannoto.Providers.PathBuilders;
using Lannoto.Contracts.Data.Common;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.PortalModels.SubscriptionApi.HostManagementFunction;
using Lannoto.PortalModels.SubscriptionApi.TypeClasses;
using Lannoto.Providers.Proxmox;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PublicApi.Licensing;
using Newtonsoft.Json;
using Lannoto.Common;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.BackupAgent.Interface;
using Owin;
using ServiceReturn = Lannoto.Contracts.Data.Services.ServiceReturn;
using Microsoft.Owin.Hosting;
using LicenseDetails = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails;
using LicenseKeyEdition = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition;
using LicenseType = Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using HypervisorType = Lannoto.PortalModels.SubscriptionApi.TypeClasses.HypervisorType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LicensKeyStatus = WelleRix.Contracts.Dto.Enums.Common.LicensKeyStatus;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService, IAgentConnectivity, IAgentConfiguration, IAgentInstallers, IAgentCharts,
        IAgentCallbacks, IAgentLicensing, IAgentVirtualMachineSummary, IAgentHostEnvironment, IAgentErrorHistory, IAgentErrorReport,
        IAgentHistory, IAgentDriveManagement, IAgentExchangeItemLevelRestore, IAgentReports, IAgentInstantBoot, IAgentNotifications,
        IAgentMspLink, IAgentJobManagement, IAgentItemLevelRestore, IAgentFileSystem, IAgentActivity, IAgentRestoreOperations,
        IAgentMaintenance, IAgentCentralMonitoringConsole, IAgentDataVerification, IAgentReplication, IAgentProxySettings,
        IAgentProfileMigration
    {
        /// <summary>
        /// Works in two passes over the same subscription objects. First it clears the notified
        /// flag on subscriptions whose expiry has moved more than 30 days out, so a renewed
        /// subscription can be warned about again later. Then it collects unflagged subscriptions
        /// inside the 30-day window, sends the notifications, and persists the flag.
        /// </summary>
        private void HandeExpiringLicensesNotifications()
        {
            var methodName = logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name);

            try
            {
                List<LicenseDetails> subscriptions;
                List<LicenseWithExpiryIssues> licensesWithExpiryIssues;

                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    // The list outlives this unit of work and is reused below, so flags cleared in
                    // the reset loop are already false when the notification pass reads them.
                    subscriptions = configUow.Licenses.Get().Where(x => x.Type == LicenseType.eTemplateSubscription).ToList();

                    // Example: today is 1 Jan and expiry is 5 Feb, which is after 31 Jan, so a
                    // previously set flag is cleared.
                    foreach (var subscription in subscriptions.Where(x => x.ExpiryDate > DateTime.UtcNow.Date.AddDays(30)
                                                                            && x.ExpiringSubscriptionNotificationSent))
                    {
                        subscription.ExpiringSubscriptionNotificationSent = false;
                        // protectTrialEndDate is passed as true here and in every other licence
                        // update in this file.
                        configUow.Licenses.Update(subscription, false, false, true, protectTrialEndDate: true);
                    }

                    // Saves even when the loop changed nothing.
                    configUow.SaveChanges();
                }

                licensesWithExpiryIssues = new List<LicenseWithExpiryIssues>();

                foreach (var subscription in subscriptions)
                {
                    if (!subscription.ExpiringSubscriptionNotificationSent)
                    {
                        // The count includes today. An expiry dated today gives 0 + 1 = 1, and
                        // tomorrow gives 2. ExpiryDate must be set for any unflagged subscription
                        // because .Value is read here.
                        var daysToExpiry = (subscription.ExpiryDate.Value - DateTime.UtcNow.Date).Days + 1;

                        // The window is 1 to 30 inclusive, so already-expired subscriptions are
                        // not reported. Example: expiry 29 days ahead gives 30 and is included,
                        // while 30 days ahead gives 31 and is excluded. A subscription at 31 also
                        // falls outside the reset rule above, so its flag is left as it was.
                        if (daysToExpiry <= 30 && daysToExpiry > 0)
                        {
                            licensesWithExpiryIssues.Add(new LicenseWithExpiryIssues
                            {
                                DaysToExpiry = daysToExpiry,
                                LicenseDetails = subscription,
                                RenewalUrl = null
                            });
                        }
                    }
                }

                // Each renewal URL is fetched separately. A failure for one licence falls back to
                // a fixed link and is traced, so the remaining licences still get their own URL.
                licensesWithExpiryIssues.ForEach(x =>
                {
                    try
                    {
                        x.RenewalUrl = providerFactory.LicensingProvider.GetLicensingRenewUrl(x.LicenseDetails);
                    }
                    catch (Exception ex)
                    {
                        x.RenewalUrl = "https://www.vendor.example/subscriptionrenewal/";
                        logProvider.Trace(methodName, $"Failed to get renew url for license key {x.LicenseDetails.LicenseKey}", ex);
                    }
                });

                // Lower-casing the contact merges addresses that differ only in case into one
                // notification. Each group's list is sorted so the soonest expiry comes first.
                foreach (var grouping in licensesWithExpiryIssues.GroupBy(x => x.LicenseDetails.TechnicalContact.ToLower()))
                {
                    providerFactory.NotificationProvider.SendExpiringSubscriptionLicensesNotification(grouping.Key,
                        grouping.OrderBy(y => y.DaysToExpiry).ToList());
                }

                // Flags are set only after every send has returned. If a send throws, the outer
                // catch skips this step, nothing is marked, and the next run reports those
                // subscriptions again.
                licensesWithExpiryIssues.ForEach(x => x.LicenseDetails.ExpiringSubscriptionNotificationSent = true);
                // A fresh unit of work saves only the subscriptions that were just notified.
                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    foreach (var license in licensesWithExpiryIssues.Select(x => x.LicenseDetails))
                    {
                        configUow.Licenses.Update(license, false, false, true, protectTrialEndDate: true);
                    }

                    configUow.SaveChanges();
                };
            }
            catch (Exception ex)
            {
                logProvider.Trace(methodName, "HandeExpiringLicensesNotifications failed with exception", ex);
            }
        }

        /// <summary>
        /// Reads every licence, sends the active ones to the licensing provider, and deactivates
        /// the stored licences that the provider reports as blacklisted. All deactivations are
        /// saved in one unit of work.
        /// </summary>
        private void CheckForBlacklistLicenseKeys()
        {
            try
            {
                var methodName = logProvider.GetTypeMethodLabel(GetType().ToString(),
                    MethodBase.GetCurrentMethod().Name);

                logProvider.Trace(methodName, "License Blacklist Check: Starting...");

                var licenses = new List<LicenseDetails>();
                var licensesToProcess = new List<BlacklistLicenseCheckBrief>();
                var blacklistedList = new List<BlacklistLicenseCheckBrief>();

                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    licenses = configUow.Licenses.Get().ToList();

                    logProvider.Trace(methodName, $"License Blacklist Check: Got {licenses.Count()} licenses from database.");
                }

                if (licenses.Any())
                {
                    // Only licences with an edition other than None that are not already
                    // deactivated are mapped into briefs for the server.
                    licensesToProcess = BlackListMap(licenses.Where(x =>
                        x.Edition != LicenseKeyEdition.None && x.Deactivated == false));

                    if (licensesToProcess.Any())
                    {
                        logProvider.Trace(methodName, $"License Blacklist Check: Processing {licensesToProcess.Count()} licenses.");

                        // Briefs come back from the server with a status. Only those with status
                        // Blacklist lead to a change; the others are just traced.
                        blacklistedList = providerFactory.LicensingProvider.BlackListLicensesCheck(licensesToProcess);

                        logProvider.Trace(methodName, $"License Blacklist Check: Call to server done, response from server: {blacklistedList.Count()} licenses.");

                        using (var configUow = providerFactory.Config.GetConfigUow(false))
                        {
                            foreach (var blackList in blacklistedList)
                            {
                                logProvider.Trace(methodName, $"License Blacklist Check: Processing License {blackList.LicenseId}, status is {blackList.LicensKeyStatus}.");

                                if (blackList.LicensKeyStatus == LicensKeyStatus.Blacklist)
                                {
                                    // The brief's LicenseId is compared with the stored
                                    // LicenseKey. The search runs over the full licence list, not
                                    // only the filtered list that was sent.
                                    var license = licenses.FirstOrDefault(x => x.LicenseKey == blackList.LicenseId);

                                    logProvider.Trace(methodName, $"License Blacklist Check: Possible license issue {license != null}.");
                                    
                                    if (license != null)
                                    {
                                        logProvider.Trace(methodName, $"License Blacklist Check: Blocking license {license.LicenseKey}.");
                                        // The flag set here is what the filter above excludes, so
                                        // a deactivated licence is not sent again on later runs.
                                        license.Deactivated = true;
                                        configUow.Licenses.Update(license, false, false, false, protectTrialEndDate: true);
                                    }
                                }
                            }

                            // Called once after the loop, even if no licence was blocked.
                            configUow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Finds trial Proxmox licences by key prefix. It first unassigns them from any host that
        /// references them, then deletes the licences by their IDs. Doing the unassignment first
        /// means no host is left pointing at a licence key that has been removed.
        /// </summary>
        private void CleanupProxmoxTrialLicenses()
        {
            try
            {
                var methodName = logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name);

                logProvider.Trace(methodName, "Proxmox Trial License Check: Starting...");

                var licenses = new List<LicenseDetails>();
                var proxmoxTrialLicensesToClean = new List<LicenseDetails>();
                var hostsToClean = new List<HostBase>();

                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    licenses = configUow.Licenses.Get().ToList();
                    // Hosts are read in the same unit of work as the licences, so both reflect the
                    // same snapshot.
                    hostsToClean = configUow.Hosts.GetBase(false, true);
                }

                if (licenses.Count > 0)
                {
                    logProvider.Trace(methodName, $"Proxmox Trial License Check: Got {licenses.Count} licenses from database.");

                    // The match is a case-sensitive prefix test on the licence key.
                    proxmoxTrialLicensesToClean = licenses.Where(x => x.LicenseKey.StartsWith("TRIALProxmox")).ToList();

                    if (proxmoxTrialLicensesToClean.Count > 0)
                    {
                        logProvider.Trace(methodName, $"Proxmox Trial License Check: Found {proxmoxTrialLicensesToClean.Count} proxmox trial licenses from database.");

                        // A hash set makes each host lookup a constant-time check and collapses
                        // duplicate keys.
                        var proxmoxLicenseKeys = proxmoxTrialLicensesToClean.Select(l => l.LicenseKey).ToHashSet();

                        // Hosts reference a licence by its key (LicenseKeyId), not by LicenseId.
                        // Hosts with no key are skipped.
                        var hostsToCleanup = hostsToClean.Where(h => h.LicenseKeyId != null && proxmoxLicenseKeys.Contains(h.LicenseKeyId)).ToList();

                        if (hostsToCleanup.Count > 0)
                        {
                            logProvider.Trace(methodName, $"Proxmox Trial License Check: Got {hostsToCleanup.Count} hosts to clean from proxmox trial license from database.");

                            foreach (var currentHostsToClean in hostsToCleanup)
                            {
                                logProvider.Trace(methodName, $"Proxmox Trial License Check: Cleaning {currentHostsToClean.ID} host  from proxmox trial license.");

                                // Hosts are unassigned one by one, outside the unit of work that
                                // deletes the licences.
                                UnassignLicenseKeyFromHost(currentHostsToClean);
                            }
                        }

                        logProvider.Trace(methodName, $"Proxmox Trial Licenses Check: Processing {proxmoxTrialLicensesToClean.Count()} licenses.");

                        using (var configUow = providerFactory.Config.GetConfigUow(false))
                        {
                            // Deletion is by LicenseId, whereas host matching above used
                            // LicenseKey.
                            List<string> proxmoxIdListToDelete = proxmoxTrialLicensesToClean.Select(lic => lic.LicenseId).ToList();

                            logProvider.Trace(methodName, $"Proxmox Trial Licenses Check: Deleting licenses with ids: {string.Join(", ", proxmoxIdListToDelete)}.");

                            configUow.Licenses.Delete(proxmoxIdListToDelete);

                            configUow.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }

        /// <summary>
        /// Gathers OS and configuration-version details for every host, sends them in one batch to
        /// the allowed-operation client, and forwards the answers to the backup agents. A failure
        /// anywhere in the chain, including a failed agent update, ends the run and is traced here.
        /// </summary>
        private void CheckAllowedOsVersions()
        {
            try
            {
                // This trace uses the bare method name, unlike the type-qualified label used in
                // the catch block.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Checking for the allowed OS versions.");
                IEnumerable<HostBase> hosts;
            
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    hosts = configUow.Hosts.GetBase(false, true);
                }

                // With no hosts, no request goes to the allowed-operation client.
                if (hosts.Any())
                {
                    IList<VmbAllowOperationRequest> VmbAllowOperationList = BuildVmbAllowOperationRequest(hosts);
                    IList<VmbAllowOperationResponse> allowedOperationList = providerFactory.GetVmbAllowOperationClient.GetVmbAllowOperationList(VmbAllowOperationList);
                    AddHostAllowedOperationCacheOnBackupAgent(hosts, allowedOperationList);
                }
            }
            catch (Exception e)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), 
                    MethodBase.GetCurrentMethod().Name), e);
            }
        }

        private void AddHostAllowedOperationCacheOnBackupAgent(IEnumerable<HostBase> hosts, IList<VmbAllowOperationResponse> allowedOperationList)
        {
            foreach (var grouped in allowedOperationList.GroupBy(x => x.HostManagedById))
            {
                // Each response's HostManagedById must match some host's ManagedByBackupAgentId,
                // otherwise First throws. The first matching host is used only to find the
                // connection to that agent.
                var host = hosts.Where(m => m.ManagedByBackupAgentId == grouped.Key).First();
                // The whole group is sent in one call, so an agent receives the responses for all
                // the hosts it manages at once.
                var vmbAllowResponseList = grouped.ToList();

                IServiceConnectionDetails connectionDetails = connectionManager.GetConnectionByHostId(host.ID);
                ServiceReturn result = null;
                string sessionToken = string.Empty;
                try
                {
                    // The callback stores the agent's reply in result. If opening the connection
                    // throws, the error is traced and result stays null, which the check below
                    // treats as failure.
                    backupAgentProxyHelper.OpenConnection(connectionDetails, serviceProxy =>
                    {
                        result = serviceProxy.AddHostAllowedToCacheList(sessionToken, vmbAllowResponseList);
                    });
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to connect with backup agent {host.ManagedByBackupAgentId}", ex);
                }

                if (result == null ||
                    result.ReturnResult != ServiceReturnResult.Success)
                {
                    // Throwing stops the loop, so agents in later groups are not updated on this
                    // run. When result is null, nothing follows the separator.
                    throw new Exception("ALTERR_AGENTSERVICE_375|^|" + result?.ReturnResult);
                }
            }
        }

        /// <summary>
        /// Builds one request per host, in host order, even for host types with no provider. Those
        /// requests keep empty OS fields and the default hypervisor type.
        /// </summary>
        private IList<VmbAllowOperationRequest> BuildVmbAllowOperationRequest(IEnumerable<HostBase> hosts)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            List<VmbAllowOperationRequest> result = new List<VmbAllowOperationRequest>();

            foreach (HostBase host in hosts)
            {
                // The tuple starts with empty strings so that each branch can fill only the fields
                // it knows.
                var operatingSystemDetails = (installationType: string.Empty,
                                                productName: string.Empty,
                                                osVersion: string.Empty);

                string supportedConfigVersion = null;
                HypervisorType hyperventType = default;

                switch (host.HostType)
                {
                    case HostType.HyperVHost:
                        hyperventType = HypervisorType.HyperV;

                        // Local Hyper-V hosts and remote Hyper-V hosts are queried through
                        // different environment providers. Both return the same tuple shape and
                        // the supported configuration version.
                        if (host.IsLocalHost())
                        {
                            var localEnvProvider = providerFactory.GetHyperVLocalHostEnvironmentProvider();

                            operatingSystemDetails = localEnvProvider.GetOsVersion(host);
                            supportedConfigVersion = localEnvProvider.GetMaxConfigurationSupportedVersion(host);
                        }
                        else
                        {
                            var remoteEnvProvider = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider);

                            operatingSystemDetails = remoteEnvProvider.GetOsVersion(host);
                            supportedConfigVersion = remoteEnvProvider.GetMaxConfigurationSupportedVersion(host);
                        }
                        break;
                    case HostType.VmwareHost:
                        hyperventType = HypervisorType.VMware;
                        var vmwareEnvProvider = providerFactory.GetVmwareHostEnvironmentProvider(logProvider);

                        operatingSystemDetails = vmwareEnvProvider.GetOsVersion(host);
                        supportedConfigVersion = vmwareEnvProvider.GetMaxConfigurationSupportedVersion(host);
                        break;
                    case HostType.ProxmoxHost:
                        hyperventType = HypervisorType.Proxmox;
                        // Proxmox has a fixed product name and no installation type or
                        // configuration version. Only the OS version is read, over SSH.
                        operatingSystemDetails.productName = "Proxmox";
                        operatingSystemDetails.installationType = string.Empty;
                        supportedConfigVersion = string.Empty;

                        // The cast requires the host's credentials to be a UserAccountCredential;
                        // any other type throws and ends the run through the caller's catch.
                        var userAccount = (UserAccountCredential)host.Credentials;
                        // The first configured port is used. If no port is configured,
                        // FirstOrDefault yields 0. The SSH helper is disposed when the block ends.
                        using (EnvironmentOpera environmentOpera = new(new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), userAccount.Username, userAccount.Password), OperaHelper.ProxmoxOptions))
                        {
                            var pveVersion = environmentOpera.GetPveVersion(SshCommandProfile.ReasonableSync);
                            // When no version is returned, osVersion stays empty.
                            if (pveVersion != null)
                            {
                                operatingSystemDetails.osVersion = pveVersion.Version;
                            }
                        }

                        break;
                    default:
                        // Unsupported host types are traced but still added to the request list
                        // below.
                        logProvider.Trace(methodName, $"Host ID:{host.ID} Name: {host.HostName} Type: {host.HostType} provider not implemented.");
                        break;
                }

                // The agent's own product version goes in VmbVerison, so every request carries the
                // same value.
                VmbAllowOperationRequest osRequest = new ()
                {
                    HostId = host.ID,
                    HostManagedById = host.ManagedByBackupAgentId,
                    HypervisorType = hyperventType,
                    HypervisorVersion = operatingSystemDetails.osVersion,
                    VmbVerison = agentProductVersion,
                    ConfigurationVersion = supportedConfigVersion,
                    InstallationType = operatingSystemDetails.installationType,
                    ProductName = operatingSystemDetails.productName
                };

                result.Add(osRequest);
            }

            return result;
        }
    }
}
