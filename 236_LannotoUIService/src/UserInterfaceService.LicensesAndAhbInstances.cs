/*
 * Forwards license, retention and console-instance requests from the UI to an agent service and
 * turns each outcome into a SimpleResponse, usually with a JSON payload. Each method opens a
 * connection through proxy.OpenConnection, captures the agent's results in local variables inside
 * the callback, and inspects the returned AgentServiceReturn only after the callback finishes.
 * State shared across calls lives in Session.Instance: the cached license overview and the list of
 * console instances. RetrieveAhbInstances reloads that list from a protected file, and
 * AddAhbInstance appends to it under cmcSessionLock and writes the file back. Exceptions are
 * logged and mapped to fixed error codes, except in GetLicenseDetailsForHost, which answers with
 * an empty brief.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceProcess;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Interface.Security.Certificates;
using Lannoto.Agent.Proxy;
using Lannoto.Base;
using Lannoto.Base.Security.Encryption;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Interfaces.Logging;
using Lannoto.Providers.Logging;
using Lannoto.Providers.UpdatesClient;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Interface.Config;
using Microsoft.Win32;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Builds one RetentionParameters entry per backup location of every VM, and each entry
        /// carries the VM's whole AmountToFreeInBytes; a VM with two locations and 1000 bytes to
        /// free yields two entries of 1000 each. It then asks the agent to run retention and
        /// reports the total freed.
        /// </summary>
        public SimpleResponse FreeSpace(List<VirtualMachineFreeSpaceBrief> virtualMachineFreeSpaceBriefs)
        {
            try
            {
                var retentionParameters = new List<RetentionParameters>();
                // The list is filled inside the callback of its own connection, and this callback
                // makes no call on serviceProxy, so the list is complete before the second
                // connection sends it.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    foreach (var vmFreeSpace in virtualMachineFreeSpaceBriefs)
                    {
                        foreach (var hostVmBackupLocationBrief in vmFreeSpace.HostVmBackupLocationBriefs)
                        {
                            retentionParameters.Add(new RetentionParameters()
                            {
                                HostVmBackupLocation = hostVmBackupLocationBrief.Id.GetAsModel(),
                                AmountToFree = vmFreeSpace.AmountToFreeInBytes
                            });
                        }
                    }
                });

                // Stays null if the callback never assigns it; the dereference of ReturnResult
                // below would then throw and the outer catch would map it to code 287.
                AgentServiceReturn performRetentionResult = null;

                Dictionary<HostVmBackupLocationIdentifier, long> freedSpaces = new Dictionary<HostVmBackupLocationIdentifier, long>();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The agent returns the bytes actually freed per backup location, which
                    // replaces the empty dictionary created above.
                    freedSpaces = serviceProxy.PerformRetention(retentionParameters, null, null, out performRetentionResult);
                });

                if (performRetentionResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_286", performRetentionResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, MethodBase.GetCurrentMethod().Name, performRetentionResult);
                }

                // Sums as a double starting from 0.0, so an empty dictionary gives 0; for {A: 300,
                // B: 700} the total is 1000.0, cast to long only to build the readable text.
                double freedSpaceBytes = freedSpaces.Aggregate(0.0,
                    (current, freedSpace) => current + freedSpace.Value);

                FreedSpaceBrief freedSpaceBrief = new FreedSpaceBrief
                {
                    FreedSpaceBytes = freedSpaceBytes,
                    FreedSpaceText = Utilities.FormatBytesReadable((long)freedSpaceBytes)
                };

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(freedSpaceBrief));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_287", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Never reports failure to the caller: an agent failure, null details or an exception all
        /// produce a success response carrying LicenseMapper.MapNull(), so callers cannot tell "no
        /// license" from an error by the response status.
        /// </summary>
        public SimpleResponse GetLicenseDetailsForHost(HostBrief hostBrief)
        {
            LicenseDetailsBrief licenseDetailsBrief;

            try
            {
                AgentServiceReturn result = null;
                LicenseDetails licenseDetails = new LicenseDetails();
                // Starts as Unknown and is passed to the mapper as whatever the agent sets through
                // the out parameter.
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.Unknown;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    licenseDetails = serviceProxy.GetLicenseDetails(hostBrief.Id.GetAsModel(), out cannotUseLicenseKeyReason, out result);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.MediumLived);

                // Both conditions are needed; a Success result with null details still falls back
                // to the empty brief.
                if (result.ReturnResult == AgentServiceReturnResult.Success && licenseDetails != null)
                {
                    licenseDetailsBrief = LicenseMapper.Map(licenseDetails, cannotUseLicenseKeyReason);
                }
                else
                {
                    licenseDetailsBrief = LicenseMapper.MapNull();
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(licenseDetailsBrief));
            }
            catch (Exception exception)
            {
                // Logged here, but the response below is still a success with an empty brief
                // rather than an error code.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                licenseDetailsBrief = LicenseMapper.MapNull();
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(licenseDetailsBrief));
            }
        }

        /// <summary>
        /// Sends the signed key to the agent, passing true as the third argument. On success it
        /// hands the License issue to HostIssue.Handle for the host if HostIssue.Seek finds it, and
        /// returns the text "True". On failure it reports code 301 with the most specific message
        /// available.
        /// </summary>
        public SimpleResponse AssignLicenseKeyToHost(HostBrief hostBrief, string signedLicenseKey)
        {
            try
            {
                AgentServiceReturn result = null;
                CannotUseLicenseKeyReason cannotUseLicenseKeyReason = CannotUseLicenseKeyReason.Unknown;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.AssignLicenseKeyToHost(hostBrief.Id.GetAsModel(), signedLicenseKey, true, out cannotUseLicenseKeyReason);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.MediumLived);

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // When Seek returns null the issue step is skipped and the call still
                    // succeeds.
                    var host = HostIssue.Seek(hostBrief.Id, logProvider);
                    if (host != null)
                    {
                        HostIssue.Handle(host, HostIssueType.License, logProvider, HostIssueFlag.ClearOnMgmtConsoleServiceStart);
                    }

                    return ResponseMapper.MapSuccess(true.ToString());
                }

                // A known reason selects a resource whose key is built from the enum member name;
                // a reason member named X reads "str_CannotUseLicenseKey_X".
                if (cannotUseLicenseKeyReason != CannotUseLicenseKeyReason.Unknown)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                        Utilities.GetResource(typeof(UiStrings), $"str_CannotUseLicenseKey_{Enum.GetName(typeof(CannotUseLicenseKeyReason), cannotUseLicenseKeyReason)}"),
                        logProvider,
                        MethodBase.GetCurrentMethod().Name, result);
                }

                // No reason given, so the generic message for code 301 is used instead.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", result.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_301"),
                    logProvider,
                    MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                // Exceptions carry the same code and generic message, but no AgentServiceReturn is
                // passed for logging.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_301", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_301"));
            }
        }

        /// <summary>
        /// Asks the agent to remove the key from the host; the agent returns the updated Host
        /// through an out parameter, and that object, not the input brief, is passed to
        /// HostIssue.Handle on success.
        /// </summary>
        public SimpleResponse UnassignLicenseKeyFromHost(HostBrief hostBrief)
        {
            try
            {
                AgentServiceReturn result = null;
                // Replaced by the out value from UnassignLicenseKeyFromHost when the callback
                // runs.
                Host host = new Host();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    result = serviceProxy.UnassignLicenseKeyFromHost(hostBrief.Id.GetAsModel(), out host);
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.MediumLived);

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    HostIssue.Handle(host, HostIssueType.License);
                }

                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(true.ToString());
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_302", result.ReturnResult,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"),
                    logProvider,
                    MethodBase.GetCurrentMethod().Name, result);
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_302", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_302"));
            }
        }

        /// <summary>
        /// Fetches the overview, converts it with GetAsBrief and caches it in the session before
        /// returning it as JSON.
        /// </summary>
        public SimpleResponse GetLicenseOverview()
        {
            try
            {
                LicenseOverviewBrief licenseOverview = new LicenseOverviewBrief();
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    licenseOverview = serviceProxy.GetLicenseOverview().GetAsBrief();
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.MediumLived);

                // Assigned only after the connection completes, so an exception leaves the
                // previously cached overview in place.
                Session.Instance.LicenseOverview = licenseOverview;
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(licenseOverview));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_314", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error,
                    Utilities.GetResource(typeof(UiExceptions), "ALTERR_USERINTERFACESERVICE_314"));
            }
        }

        /// <summary>
        /// Reloads the saved console instances into the session and returns them sorted. The
        /// session list is reset first, so a read or mapping failure leaves it empty rather than
        /// stale.
        /// </summary>
        public SimpleResponse RetrieveAhbInstances()
        {
            try
            {
                Session.Instance.CmcInstances = new List<CmcInstanceBrief>();
                try
                {
                    List<MinifiedCmcInstanceBrief> savedMinifiedCmcInstances = providerFactory.FileProtector.UnprotectAndDeserialize<List<MinifiedCmcInstanceBrief>>(providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);

                    // A null result answers success with a serialized empty string rather than an
                    // empty list, and the session list stays empty.
                    if (savedMinifiedCmcInstances == null)
                    {
                        return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(string.Empty));
                    }
                    Session.Instance.CmcInstances = CentralMonitoringConsoleMapper.Unwrap(savedMinifiedCmcInstances);
                    // Sorted by Label, then by ServerAddress to order entries with the same label.
                    Session.Instance.CmcInstances = Session.Instance.CmcInstances.OrderBy(x => x.Label)
                        .ThenBy(x => x.ConnectionDetails.ServerAddress)
                        .ToList();
                }
                catch (Exception exception)
                {
                    // Logs only the message here and rethrows, so the outer catch also logs the
                    // full exception and maps it to code 327.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error Loading CMC Instances. Message: {exception.Message}");
                    throw;
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(Session.Instance.CmcInstances));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_327", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Tests a connection built from the supplied brief rather than from the session's agent
        /// connection details, so an instance can be checked before it is saved.
        /// </summary>
        public SimpleResponse TestInstanceConnection(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                CmcInstanceBrief unwrappedInstanceBrief = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                AgentServiceConnectionDetails agentServiceConnectionDetails = CentralMonitoringConsoleMapper.Map(unwrappedInstanceBrief);

                AgentServiceReturn agentResult = null;
                proxy.OpenConnection(agentServiceConnectionDetails, (serviceProxy) =>
                {
                    agentResult = serviceProxy.TestConnection();
                });

                // A reachable agent that reports a non-success result maps to code 328 with its
                // own return result.
                if (agentResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_328", agentResult.ReturnResult,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                        logProvider, MethodBase.GetCurrentMethod().Name, agentResult);
                }

                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(string.Empty));
            }
            catch (MessageSecurityException exception)
            {
                // The specific catches must stay ahead of the general one: message-security
                // failures map to 303, authentication failures to 304, and anything else to 025.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_303", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
            catch (AuthenticationException exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_304", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_025", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }

        /// <summary>
        /// Adds a console instance. It rejects a duplicate ServerAddress, probes the server, reads
        /// its instance details, then appends the brief to the session list and saves the whole
        /// list. A failed probe or save adds nothing and maps to code 331. A non-success details
        /// result maps to 330. An exception while reading details still adds the instance, flagged
        /// as InvalidMgmtConsoleService.
        /// </summary>
        public SimpleResponse AddAhbInstance(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            try
            {
                CmcInstanceBrief newInstanceBrief;
                lock (cmcSessionLock)
                {
                    // SingleOrDefault throws if more than one stored entry already has this
                    // address; the outer catch then maps it to code 331.
                    newInstanceBrief = Session.Instance.CmcInstances.SingleOrDefault(x => x.ConnectionDetails.ServerAddress.Equals(minifiedCmcInstanceBrief.ConnectionDetails.ServerAddress));
                }

                if (newInstanceBrief != null)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_329", AgentServiceReturnResult.UnknownError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                }

                CmcInstanceBrief ahbInstanceBrief = CentralMonitoringConsoleMapper.Unwrap(minifiedCmcInstanceBrief);
                AgentServiceConnectionDetails agentServiceConnectionDetails = CentralMonitoringConsoleMapper.Map(ahbInstanceBrief);

                AgentServiceReturn retrieveAgentInstancesConnectionResult = null;
                CmcInstance cmcInstance = new CmcInstance();
                CmcInstanceSummaryBrief cmcInstanceSummaryBrief;
                ahbInstanceBrief.LastAttemptedConnect = DateTime.Now;
                // A null label becomes empty, so the later sort by Label and the saved list hold
                // no null labels.
                ahbInstanceBrief.Label = ahbInstanceBrief.Label ?? "";

                // An exception from this quick probe skips the inner try and reaches the outer
                // catch (code 331), so an unreachable server is never added.
                proxy.OpenConnection(agentServiceConnectionDetails, (serviceProxy) =>
                {
                    serviceProxy.TestConnection();
                }, null, AgentServiceClientManager.AgentServiceTimeoutType.QuickCall);
                try
                {
                    proxy.OpenConnection(agentServiceConnectionDetails, (serviceProxy) =>
                    {
                        retrieveAgentInstancesConnectionResult = serviceProxy.RetrieveAgentInstancesConnection(true, null, out cmcInstance);
                    }, null, AgentServiceClientManager.AgentServiceTimeoutType.QuickCall);

                    // A non-success result returns code 330 before the session list is touched.
                    if (retrieveAgentInstancesConnectionResult.ReturnResult != AgentServiceReturnResult.Success)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_330", retrieveAgentInstancesConnectionResult.ReturnResult,
                            ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                            logProvider, MethodBase.GetCurrentMethod().Name, retrieveAgentInstancesConnectionResult);
                    }

                    cmcInstanceSummaryBrief = CentralMonitoringConsoleMapper.Map(ahbInstanceBrief, cmcInstance);
                }
                catch (Exception)
                {
                    // cmcInstance may still be the empty object created above or partly filled;
                    // its status is forced so MapError builds an error summary while the instance
                    // is still saved.
                    cmcInstance.ConnectionStatus = CmcConnectionStatus.InvalidMgmtConsoleService;
                    cmcInstanceSummaryBrief = CentralMonitoringConsoleMapper.MapError(ahbInstanceBrief, cmcInstance);
                }
                // Version stays null when the agent sent no VersionDetails, which includes the
                // error path above.
                ahbInstanceBrief.Version = cmcInstance.VersionDetails != null ? cmcInstance.VersionDetails.Version : null;

                lock (cmcSessionLock)
                {
                    // Added before saving because Minify serializes the whole session list, and
                    // the file must include the new entry.
                    Session.Instance.CmcInstances.Add(ahbInstanceBrief);
                    bool removeFromSessionList = false;
                    try
                    {
                        List<MinifiedCmcInstanceBrief> savedMinifiedCmcInstances = CentralMonitoringConsoleMapper.Minify(Session.Instance.CmcInstances);
                        providerFactory.FileProtector.SerializeAndProtect(savedMinifiedCmcInstances, providerFactory.ProfileFolderProvider.ConsoleInstanceDetailsStoragePath);
                    }
                    catch (Exception exception)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Error Saving CMC Instance List. Message: {exception.Message}");
                        // The flag makes the finally block remove the entry, keeping the session
                        // list in step with the file; the rethrow then reaches the outer catch and
                        // code 331.
                        removeFromSessionList = true;
                        throw;
                    }
                    finally
                    {
                        if (removeFromSessionList)
                        {
                            Session.Instance.CmcInstances.Remove(ahbInstanceBrief);
                        }
                    }
                }

                // Returns the summary built from either the instance details or the error mapping.
                return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(cmcInstanceSummaryBrief));
            }
            catch (Exception exception)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_331", AgentServiceReturnResult.UnknownError,
                    ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
            }
        }
    }
}
