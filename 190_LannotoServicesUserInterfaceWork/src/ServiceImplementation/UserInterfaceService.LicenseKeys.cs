/*
 * Implements the license-key operations of the user-interface service by calling the agent service
 * through `proxy.OpenConnection` with the session token, then turning its `ServiceReturn` into a
 * `SimpleResponse` through `ResponseMapper`. Adding a subscription key and unassigning a key from
 * a host each make one agent call and map success or a coded failure with a localized message.
 * `GetLicenseOverview` loads hosts, virtual machines and licenses in one connection. It builds
 * per-host entries for perpetual licenses and then for subscription licenses, stores the result in
 * `Session.Instance.LicenseOverview` and returns it as JSON. Every method catches exceptions,
 * traces them and returns a general-error failure with its own error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Sends the key and reference id to the agent; the agent reports why a key is refused
        /// through an out value, which selects the failure message.
        /// </summary>
        public SimpleResponse AddSubscriptionLicense(SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief)
        {
            try
            {
                ServiceReturn result = null;
                // The compiler does not treat the assignment inside the lambda as definite, so a
                // starting value is required; left at None, it leads to the generic 517 message.
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.None;
                // The lambda runs inside OpenConnection; if it never runs, result stays null and
                // the next line throws, which ends in the catch block.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => result = serviceProxy.AddSubscriptionLicense(Session.Instance.SessionToken, subscriptionLicenseDetailsBrief.LicenseKey, subscriptionLicenseDetailsBrief.ReferenceId, out cannotUseLicenseKeyReason));
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The success payload is the text of a boolean, i.e. "True".
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // Both branches use error code 517 and differ only in the message; a reason of
                // LicenseKeyExpired, for example, looks up the UiStrings resource
                // "str_CannotUseLicenseKey_LicenseKeyExpired".
                return cannotUseLicenseKeyReason != CannotUseLicenseKeyReason.None
                        ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_517", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiStrings), "str_CannotUseLicenseKey_" + Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)), logProvider, MethodBase.GetCurrentMethod().Name, result)
                        : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_517", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_517"), logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The exception path maps the failure as GeneralError without the logger or
                // service result, since the exception has already been traced.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_517", ServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_517"));
            }
        }

        /// <summary>
        /// Asks the agent to remove the license key from the given host; the agent sends back the
        /// updated host through an out parameter.
        /// </summary>
        public SimpleResponse UnassignLicenseKeyFromHost(HostBrief hostBrief)
        {
            try
            {
                ServiceReturn result = null;
                // This instance is only a starting value; the agent call replaces it through the
                // out argument.
                Host host = new Host();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy => result = serviceProxy.UnassignLicenseKeyFromHost(Session.Instance.SessionToken, hostBrief.ID, out host));
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    // The host issue for an unassigned license is handled only after a successful
                    // call, using the host returned by the agent.
                    HostIssue.Handle(host, HostIssueType.LicenseUnassigned);
                }

                // A non-success result is mapped with error code 302 and the service result passed
                // along for logging.
                return result.ReturnResult == ServiceReturnResult.Success 
                    ? ResponseMapper.MapSuccess(true.ToString())
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_302", result.ReturnResult, ErrorDisplayType.PageAlert,ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"), logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_302", ServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"));
            }
        }

        /// <summary>
        /// The entry list holds all perpetual-license entries first, then all subscription entries,
        /// and each entry carries the IDs of its matching virtual machines.
        /// </summary>
        public SimpleResponse GetLicenseOverview()
        {
            try
            {
                LicenseOverviewBrief licenseOverviewBrief = new LicenseOverviewBrief();
                IEnumerable<VirtualMachineBase> virtualMachines = new List<VirtualMachineBase>();
                ServiceReturn<List<HostBase>> getHostsResult = null;
                ServiceReturn<List<LicenseDetails>> allLicenses = null;
                // Used only to count the remaining days of subscription licenses.
                DateTime currentDate = DateTime.UtcNow.Date;
                // All three agent calls share one connection, and any failed call throws, so the
                // overview is built either from complete data or not at all (the catch returns
                // error 314).
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    getHostsResult = serviceProxy.ConfigGetHostDetailsOnly(Session.Instance.SessionToken);
                    if (getHostsResult.ReturnResult != ServiceReturnResult.Success || getHostsResult.ReturnData == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get host details");
                        throw new Exception("Failed to get host details");
                    }
                    // Virtual machines serve two purposes: counting backed-up machines per host
                    // and listing the machine IDs attached to each entry.
                    if (serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken, out virtualMachines).ReturnResult != ServiceReturnResult.Success || virtualMachines == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to get virtual machines details");
                        throw new Exception("Failed to get virtual machines details");
                    }
                    allLicenses = serviceProxy.GetLicenses(Session.Instance.SessionToken, true);
                    if (allLicenses.ReturnResult != ServiceReturnResult.Success || allLicenses == null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to retrieve licenses");
                        throw new Exception("Failed to retrieve licenses");
                    }
                } );

                // ToList makes the filtered list a fixed snapshot that is not re-filtered on each
                // enumeration.
                IEnumerable<LicenseDetails> perpetualLicences = allLicenses.ReturnData.Where(l => l.Type == LicenseType.Perpetual).ToList();

                if (perpetualLicences.Any())
                {
                    foreach (var perpetualLicense in perpetualLicences)
                    {
                        var licenseOverviewDetailList = new List<LicenseOverviewDetailBrief>();
                        // Only licenses that have an edition, are neither Spla nor Spla2, and have
                        // an expiry date before today are marked expired; the reason is set on the
                        // license before mapping so the mapped brief carries it.
                        if (perpetualLicense.Edition != LicenseKeyEdition.None && !perpetualLicense.Spla && !perpetualLicense.Spla2 && perpetualLicense.ExpiryDate.HasValue && perpetualLicense.ExpiryDate < DateTime.Today)
                        {
                            logProvider.Trace(MethodBase.GetCurrentMethod().Name, "License with id " + perpetualLicense.LicenseId + " is expired");
                            perpetualLicense.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.LicenseKeyExpired;
                        }

                        LicenseDetailsBrief licenseDetailsBrief = LicenseMapper.Map(perpetualLicense, perpetualLicense.CannotUseLicenseKeyReason);


                        // Perpetual licenses are tied to hosts through each host's LicenseKeyId;
                        // the query is lazy and is evaluated again by Any and by the loop.
                        var hostsWithLicense = getHostsResult.ReturnData.Where(h => h.LicenseKeyId == perpetualLicense.LicenseKey);

                        // For Spla or Spla2 licenses this stays null, because the mapper is
                        // skipped and severity stays Success.
                        string overview = null;
                        if (hostsWithLicense.Any())
                        {
                            foreach (var host in hostsWithLicense)
                            {
                                LicenseOverviewSeverity severity = LicenseOverviewSeverity.Success;
                                if (!perpetualLicense.Spla && !perpetualLicense.Spla2)
                                {
                                    // The mapper gets the number of virtual machines on this host
                                    // that have backup settings, whatever their license, and
                                    // returns the severity and the overview text.
                                    severity = LicenseMapper.Map(licenseDetailsBrief, virtualMachines.Count(x => x.BackupSettings != null && x.HostId == host.ID), out overview);
                                }
                                        
                                licenseOverviewDetailList.Add(new LicenseOverviewDetailBrief
                                {
                                    HostId = host.ID,
                                    HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                    LicenseDetails = licenseDetailsBrief,
                                    LicenseSeverity = (int)severity,
                                    LicenseOverview = overview

                                });
                            }
                        }
                        else
                        {
                            // A license that no host uses is evaluated with zero virtual machines;
                            // Spla and Spla2 licenses are then forced back to Success with empty
                            // text.
                            var severity = LicenseMapper.Map(licenseDetailsBrief, 0, out overview);
                            if(perpetualLicense.Spla || perpetualLicense.Spla2)
                            {
                                overview = string.Empty;   
                                severity = LicenseOverviewSeverity.Success;
                            }
                            // A license with no host and Edition None gets no entry and so does
                            // not appear in the overview.
                            if (perpetualLicense.Edition != LicenseKeyEdition.None)
                                licenseOverviewDetailList.Add(new LicenseOverviewDetailBrief
                                {
                                    LicenseDetails = licenseDetailsBrief,
                                    LicenseSeverity = (int)severity,
                                    LicenseOverview = overview
                                });                            
                        }

                        // Entries with no host have a null HostId, so only virtual machines whose
                        // HostId is null can match them.
                        foreach (LicenseOverviewDetailBrief licenseOverviewDetails in licenseOverviewDetailList)
                        {
                            // A virtual machine counts only if both its host and its license match
                            // the entry; Distinct removes repeated IDs.
                            var vmsWithLicenseList = virtualMachines.Where(vm => vm.HostId == licenseOverviewDetails.HostId && vm.LicenseId == licenseOverviewDetails.LicenseDetails.LicenseKey).Select(vm => vm.ID).Distinct().ToList();

                            licenseOverviewDetails.VirtualMachineIds = vmsWithLicenseList;
                            licenseOverviewBrief.LicenseOverviewDetails.Add(licenseOverviewDetails);
                        }
                    }
                    }



                // Subscription licenses are never checked for an expired key reason here; their
                // state comes from the remaining days and the subscription status.
                IEnumerable<LicenseDetails> subscriptionLicences = allLicenses.ReturnData.Where(l => l.Type == LicenseType.Subscription).ToList();
                if (subscriptionLicences.Any())
                {
                    foreach (var subscriptionLicense in subscriptionLicences)
                    {
                        var licenseOverviewDetailList = new List<LicenseOverviewDetailBrief>();
                        LicenseDetailsBrief licenseDetailsBrief = LicenseMapper.Map(subscriptionLicense, CannotUseLicenseKeyReason.None);
                        // Unlike perpetual licenses, the hosts of a subscription come from the
                        // virtual machines that use its key, not from the host's LicenseKeyId.
                        IEnumerable<string> hostIds = virtualMachines.Where(vm => vm.LicenseId == licenseDetailsBrief.LicenseKey).Select(vm => vm.HostId).Distinct();
                        if (hostIds.Any())
                        {
                            foreach (string hostId in hostIds)
                            {
                                // A host ID that appears on a virtual machine but is missing from
                                // the host list throws, and the whole overview fails with error
                                // 314.
                                HostBase host = getHostsResult.ReturnData.FirstOrDefault(f => f.ID.Equals(hostId));
                                if (host == null)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed to retrieve host details");
                                    throw new Exception("Failed to retrieve host details");
                                }
                                licenseOverviewDetailList.Add(new LicenseOverviewDetailBrief
                                {
                                    HostId = host.ID,
                                    HostLabel =
                                        string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                                    LicenseDetails = licenseDetailsBrief,
                                    LicenseSeverity = (int)LicenseOverviewSeverity.Success
                                });
                            }
                        }
                        else
                        {
                            // A subscription with no virtual machines gets one entry with no host,
                            // with Success as its starting severity.
                            licenseOverviewDetailList.Add(new LicenseOverviewDetailBrief
                            {
                                LicenseDetails = licenseDetailsBrief,
                                LicenseSeverity = (int)LicenseOverviewSeverity.Success
                            });
                        }


                        foreach (var licenseOverviewDetails in licenseOverviewDetailList)
                        {
                            // The cast requires every subscription license to have an expiry date;
                            // a null value throws and fails the overview. Adding one makes an
                            // expiry of today count as 1 day, tomorrow as 2 days, and yesterday as
                            // 0 days, which means expired.
                            int remainingDays = ((DateTime)subscriptionLicense.ExpiryDate - currentDate).Days + 1;
                            // Expiry is checked before status, so an Oversubscribed license with
                            // 10 days left shows only the expiry warning. A status not listed
                            // here, with more than 30 days left, keeps Success and no overview
                            // text.
                            if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.Expired || remainingDays <= 0)
                            {
                                licenseOverviewDetails.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails.LicenseOverview = $"Subscription license expired";
                            }
                            else if (remainingDays <= 30)
                            {
                                licenseOverviewDetails.LicenseSeverity = (int)LicenseOverviewSeverity.Warning;
                                // Adds the plural "s" for counts above one, e.g. "expires in 1
                                // day" but "expires in 12 days".
                                var duration = remainingDays > 1 ? "s" : "";
                                licenseOverviewDetails.LicenseOverview = $"Subscription license expires in {remainingDays} day{duration}";

                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.UnlicensedDueToUse)
                            {
                                licenseOverviewDetails.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseBlockedByLannoto;
                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.OversubscribedBlocked)
                            {
                                licenseOverviewDetails.LicenseSeverity = (int)LicenseOverviewSeverity.Error;
                                licenseOverviewDetails.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseOversubscribedError;
                            }
                            else if (subscriptionLicense.SubscriptionStatus == SubscriptionStatus.Oversubscribed)
                            {
                                licenseOverviewDetails.LicenseSeverity = (int)LicenseOverviewSeverity.Warning;
                                licenseOverviewDetails.LicenseOverview = UiStrings.str_LicenseIssue_SubscriptionLicenseOversubscribedWarning;
                            }
                            // Runs the same host-and-license match as for perpetual entries, after
                            // severity has been set.
                            var vmsWithLicenseList = virtualMachines.Where(vm => vm.HostId == licenseOverviewDetails.HostId && vm.LicenseId == licenseOverviewDetails.LicenseDetails.LicenseKey).Select(vm => vm.ID).Distinct().ToList();

                            licenseOverviewDetails.VirtualMachineIds = vmsWithLicenseList;
                            licenseOverviewBrief.LicenseOverviewDetails.Add(licenseOverviewDetails);
                        }
                    }
                }

                // The complete list is processed by the mapper before it is cached and serialized.
                LicenseMapper.ProcessLicenseOverview(licenseOverviewBrief);
                // The cached overview is replaced only when the whole build succeeds; a failure
                // leaves the previous value in the session.
                Session.Instance.LicenseOverview = licenseOverviewBrief;
                // The overview goes back to the caller as a JSON string inside the success
                // response.
                return ResponseMapper.MapSuccess( JsonConvert.SerializeObject(licenseOverviewBrief));
            }
            catch (Exception bcl)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, bcl);
                // Any failure, including exceptions thrown inside the connection lambda or the
                // loops, produces the same general-error response with code 314.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_314", ServiceReturnResult.GeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_314"));
            }
        }
    }


}
