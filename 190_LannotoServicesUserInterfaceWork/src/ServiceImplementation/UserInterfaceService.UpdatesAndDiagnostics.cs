/*
 * Bridges the user interface to the agent service for product-update checks, update and
 * diagnostics settings, machine identity, the profile migration tool and proxy settings. Each
 * method opens a connection through this.proxy with the session's agent connection details and
 * makes its agent calls inside the callback. The callback stores its results in locals declared
 * outside it, so they can be checked only after OpenConnection returns. ResponseMapper turns each
 * outcome into a SimpleResponse, and success payloads are serialized to JSON with Json.NET. Every
 * method catches all exceptions, traces them under the method name through logProvider and maps
 * them to a fail response, except background update checks, which report success.
 */
namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    using Lannoto.Base.Utilities.Comparers;
    using Lannoto.Constants;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Data.Updates;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.Proxy;
    using Lannoto.Contracts.Mappers;
    using Lannoto.Contracts.Mappers.Proxy;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.UserInterface.Interface;
    using Lannoto.Services.UserInterface.Interface.Dto;
    using Lannoto.Services.UserInterface.Worker.Helpers;
    using Lannoto.Services.UserInterface.Worker.Mappers;
    using Newtonsoft.Json;
    using System;
    using Data = Lannoto.Contracts.Data.Config;
    using Settings = Lannoto.Resources.Strings.Globals;

    /// <summary>
    /// Class UserInterfaceService.
    /// </summary>
    public partial class UserInterfaceService : IUserInterfaceService,
        IUserInterfaceProduct,
        IUserInterfaceConnectivity,
        IUserInterfaceJobHandling,
        IUserInterfaceDashboard,
        IUserInterfaceHosts,
        IUserInterfaceVirtualMachineSummary,
        IUserInterfaceReporting,
        IUserInterfaceNotifications,
        IUserInterfaceBackupScheduling,
        IUserInterfaceSandboxRestore,
        IUserInterfaceBackupLocationPools,
        IUserInterfaceBackupLocations,
        IUserInterfaceBackupRetention,
        IUserInterfaceDriveExclusion,
        IUserInterfaceFileExplorer,
        IUserInterfaceMasterEncryptionKey,
        IUserInterfaceRestore,
        IUserInterfaceFileLevelRestore,
        IUserInterfaceInstantBoot,
        IUserInterfaceExchangeItemLevelRestore,
        IUserInterfaceNotificationSettings,
        IUserInterfaceOffsiteCopySettings,
        IUserInterfaceStartFromScratch,
        IUserInterfaceFreeSpaceWizard,
        IUserInterfaceRdfShrink,
        IUserInterfaceLicensing,
        IUserInterfaceCentralMonitoringConsole,
        IUserInterfaceLiveChat,
        IUserInterfaceErrorReporting,
        IUserInterfaceAdvancedSettings,
        IUserInterfaceCloudManagementConsole,
        IUserInterfaceDataVerification,
        IUserInterfaceMaintenance,
        IUserInterfaceReplication,
        IUserInterfaceProxySettings,
        IUserInterfaceProfileMigration
    {
        /// <summary>
        ///     Checks for updates.
        /// </summary>
        /// <returns>SimpleResponse.</returns>
        public SimpleResponse CheckForUpdates(bool backgroundCall)
        {
            ServiceReturn checkForFutureResult;
            bool checkForFutureState;
            ServiceReturn waitSevenDaysResult;
            bool waitSevenDaysState;
            ServiceReturn<CheckForUpdateDetails> checkForUpdateResult;

            try
            {
                // Initial values are needed because the compiler cannot see that the lambda
                // assigns these locals. They are also what the checks below read if the callback
                // does not assign them.
                checkForFutureResult = new ServiceReturn();
                waitSevenDaysResult = new ServiceReturn();
                checkForUpdateResult = new ServiceReturn<CheckForUpdateDetails>();
                checkForFutureState = false;
                waitSevenDaysState = false;

                // All three agent calls share one connection, and the locals above are how their
                // results leave the callback.
                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                    {
                                        // The two update preferences are read first. Their out
                                        // values are echoed back in UpdateGlobals, and their
                                        // results are checked below only for foreground calls.
                                        checkForFutureResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, Settings.ProductUpdate_CheckForFuture, out checkForFutureState);
                                        waitSevenDaysResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, Settings.ProductUpdate_WaitSevenDays, out waitSevenDaysState);
                                        // CheckForUpdate receives the negation of backgroundCall,
                                        // so a user-initiated call passes true and a background
                                        // call passes false.
                                        checkForUpdateResult = serviceProxy.CheckForUpdate(Session.Instance.SessionToken, !backgroundCall);
                                    });

                // A background call returns plain success before any result is examined, so failed
                // agent calls and the version comparison are ignored for it; the catch block below
                // does the same.
                if (backgroundCall)
                {
                    return ResponseMapper.MapSuccess();
                }

                // The generic 001 failure is returned if any of the three agent calls fails or the
                // update call returns no details. The null check must come before the reads of
                // ReturnData below.
                if (checkForFutureResult.ReturnResult != ServiceReturnResult.Success || waitSevenDaysResult.ReturnResult != ServiceReturnResult.Success || checkForUpdateResult.ReturnResult != ServiceReturnResult.Success || checkForUpdateResult.ReturnData == null)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                bool requiresUpdate = false;
                // The installed version comes from the session rather than the agent, while the
                // candidate comes from the update details just returned.
                var installedVersion = Session.Instance.ProductVersion;
                var candidateVersion = checkForUpdateResult.ReturnData.LatestProductVersion;

                // The comparison code selects the outcome: 1 sets RequiresUpdate, -2 fails the
                // call, and any other value returns success with RequiresUpdate false. For
                // example, a result of 0 still returns the full details, including the download
                // link, only flagged as not requiring an update.
                var comparison = VersionComparing.CompareTwoClientVersions(installedVersion ,candidateVersion);

                //newer version is available
                if (comparison == 1)
                {
                    requiresUpdate = true;
                }

                // Invalid or unknown version or changed scheme, sorry no support and no links.
                if (comparison == -2)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // The response carries both the stored preferences and the update details, so the
                // client gets the settings and the candidate version from one call. DownloadLink,
                // Description and ManualCheck pass through from the agent unchanged.
                UpdateGlobalsBrief globals = new UpdateGlobalsBrief() { CheckForFuture = checkForFutureState, WaitSevenDays = waitSevenDaysState };
                var details = new CheckForUpdatesBrief
                {
                    UpdateGlobals = globals,
                    CurrentVersion = installedVersion,
                    VersionCandidate = candidateVersion,
                    RequiresUpdate = requiresUpdate,
                    DownloadLink = checkForUpdateResult.ReturnData.DownloadURL,
                    Description = checkForUpdateResult.ReturnData.Description,
                    ManualCheck = checkForUpdateResult.ReturnData.ManualCheck
                };

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(details));
            }
            catch (Exception exception)
            {
                // The exception is traced before the background check, so background failures are
                // still logged even though the caller is told the check succeeded.
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);
                if (backgroundCall)
                {
                    return ResponseMapper.MapSuccess();
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        ///     Sets the update globals.
        /// </summary>
        /// <param name="updateGlobalsBrief">The update globals.</param>
        /// <returns>SimpleResponse.</returns>
        public SimpleResponse SetUpdateGlobals(UpdateGlobalsBrief updateGlobalsBrief)
        {
            ServiceReturn checkForFutureResult;
            ServiceReturn waitSevenDaysResult;

            try
            {
                checkForFutureResult = new ServiceReturn();
                waitSevenDaysResult = new ServiceReturn();

                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                    {
                                        bool changesMade;
                                        // The keys are written as literal strings. changesMade is
                                        // shared by both writes and never read, so whether a value
                                        // actually changed does not affect the response.
                                        checkForFutureResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "ProductUpdate_CheckForFuture", updateGlobalsBrief.CheckForFuture, out changesMade);
                                        waitSevenDaysResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "ProductUpdate_WaitSevenDays", updateGlobalsBrief.WaitSevenDays, out changesMade);
                                        // An update check with true runs after both writes. Its
                                        // result is discarded, so a failing check does not turn a
                                        // successful save into a failure.
                                        serviceProxy.CheckForUpdate(Session.Instance.SessionToken, true);
                                    });

                // Success needs both writes to succeed. Otherwise the first failing write's own
                // result code is returned, with CheckForFuture checked before WaitSevenDays. For
                // example, if only WaitSevenDays fails, the fall-through return below reports its
                // code.
                if (checkForFutureResult.ReturnResult == ServiceReturnResult.Success && waitSevenDaysResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                if (checkForFutureResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", checkForFutureResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", waitSevenDaysResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        ///     Sets the Diagnostic globals.
        /// </summary>
        /// <param name="diagnosticGlobalsBrief">The diagonistics globals.</param>
        /// <returns>SimpleResponse.</returns>
        public SimpleResponse SetDiagnosticsGlobals(DiagnosticGlobalsBrief diagnosticGlobalsBrief)
        {
            ServiceReturn diagnosticsSeenResult;
            ServiceReturn userEmailResult;
            ServiceReturn gatherDiagnosticsResult;
            ServiceReturn sendAutoErrorReportResult;

            try
            {
                // These defaults matter because gatherDiagnosticsResult and
                // sendAutoErrorReportResult are never reassigned when gathering is disabled. In
                // that case the checks below see whatever ReturnResult a new ServiceReturn starts
                // with.
                userEmailResult = new ServiceReturn();
                diagnosticsSeenResult = new ServiceReturn();
                gatherDiagnosticsResult = new ServiceReturn();
                sendAutoErrorReportResult = new ServiceReturn();

                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                    {
                                        bool changesMade;
                                        diagnosticsSeenResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_DiagnosticsSeen", diagnosticGlobalsBrief.Seen, out changesMade);
                                        // The GatherDiagnostics flag is written under
                                        // CBT_GatherDiagnostics and its result is kept in
                                        // userEmailResult. The email write below is kept in
                                        // gatherDiagnosticsResult, and the error order further
                                        // down follows these variables.
                                        userEmailResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_GatherDiagnostics", diagnosticGlobalsBrief.GatherDiagnostics, out changesMade);
                                        // With gathering enabled, the email address and the
                                        // auto-error-report flag are stored. With it disabled,
                                        // both keys are deleted, so neither a stale address nor a
                                        // stale flag stays in the configuration.
                                        if (diagnosticGlobalsBrief.GatherDiagnostics)
                                        {
                                            gatherDiagnosticsResult = serviceProxy.ConfigSetGlobalValue(Session.Instance.SessionToken, new Data.Global { Key = "CBT_DiagnosticsEmail", Value = diagnosticGlobalsBrief.EmailAddress }, out changesMade);
                                            sendAutoErrorReportResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken, "CBT_SendAutoErrorReport", diagnosticGlobalsBrief.SendAutoErrorReport, out changesMade);
                                        }
                                        else
                                        {
                                            // Deletion results are not captured, so a failed
                                            // delete does not affect the response.
                                            serviceProxy.ConfigDeleteGlobal(Session.Instance.SessionToken, "CBT_DiagnosticsEmail");
                                            serviceProxy.ConfigDeleteGlobal(Session.Instance.SessionToken, "CBT_SendAutoErrorReport");
                                        }
                                    });

                // The success test covers the gather-flag write, the email write and the seen
                // write. sendAutoErrorReportResult is consulted only after one of these has
                // failed.
                if (userEmailResult.ReturnResult == ServiceReturnResult.Success
                    && gatherDiagnosticsResult.ReturnResult == ServiceReturnResult.Success
                    && diagnosticsSeenResult.ReturnResult == ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                // Failures are reported in a fixed order: email write, seen write,
                // auto-error-report write, then the gather-flag write as the fall-through. Each
                // uses code 408 with that call's own result.
                if (gatherDiagnosticsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", gatherDiagnosticsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (diagnosticsSeenResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", diagnosticsSeenResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (sendAutoErrorReportResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", sendAutoErrorReportResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", userEmailResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_408", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        ///     Gets the diagnostics status.
        /// </summary>
        /// <returns>SimpleResponse.</returns>
        public SimpleResponse GetDiagnosticsInfo()
        {
            ServiceReturn userEmailResult;
            ServiceReturn diagnosticsSeenResult;
            ServiceReturn gatherDiagnosticsResult;
            ServiceReturn sendAutoErrorReportResult;
            // globalPair stays null unless the email is read, which is how the response leaves
            // EmailAddress unset when gathering is off.
            Pair<string, string> globalPair = null;

            // The out flags start false, so the response reports false for any state the callback
            // does not assign.
            bool gatherDiagnostics = false;
            bool diagnosticsSeen = false;
            bool sendAutoErrorReport = false;

            try
            {
                userEmailResult = new ServiceReturn();
                diagnosticsSeenResult = new ServiceReturn();
                gatherDiagnosticsResult = new ServiceReturn();
                sendAutoErrorReportResult = new ServiceReturn();

                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                    {
                                        diagnosticsSeenResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_DiagnosticsSeen", out diagnosticsSeen);
                                        gatherDiagnosticsResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_GatherDiagnostics", out gatherDiagnostics);
                                        sendAutoErrorReportResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken, "CBT_SendAutoErrorReport", out sendAutoErrorReport);
                                        // The email is read only when the agent reports gathering
                                        // enabled, which matches SetDiagnosticsGlobals deleting
                                        // the email key when gathering is turned off.
                                        if (gatherDiagnostics)
                                        {
                                            userEmailResult = serviceProxy.ConfigGetGlobalValue(Session.Instance.SessionToken, "CBT_DiagnosticsEmail", out globalPair);
                                        }
                                    });

                // Success requires the gather and seen reads to succeed, and the email read
                // matters only when gathering is on. The auto-error-report read is not part of
                // this test, so its flag is returned whatever its result.
                if (gatherDiagnosticsResult.ReturnResult == ServiceReturnResult.Success
                    && diagnosticsSeenResult.ReturnResult == ServiceReturnResult.Success)
                {
                    if ((!gatherDiagnostics) || (userEmailResult.ReturnResult == ServiceReturnResult.Success))
                    {
                        DiagnosticGlobalsBrief globals = new DiagnosticGlobalsBrief { GatherDiagnostics = gatherDiagnostics, Seen = diagnosticsSeen, SendAutoErrorReport = sendAutoErrorReport };
                        // Even after a successful read the pair is null-checked, so EmailAddress
                        // keeps its default when no pair came back.
                        if (globalPair != null)
                        {
                            globals.EmailAddress = globalPair.Value;
                        }
                        return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(globals));
                    }
                }

                // On failure the first failing read wins: gather, then seen, then
                // auto-error-report, then the email read. For example, with gathering on, a failed
                // email read and all other reads succeeding, the final return reports the email
                // read's result code.
                if (gatherDiagnosticsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", gatherDiagnosticsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                if (diagnosticsSeenResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", diagnosticsSeenResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", sendAutoErrorReportResult.ReturnResult != ServiceReturnResult.Success ? sendAutoErrorReportResult.ReturnResult : userEmailResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Check if the instance of User Interface is on the same machine as the Agent.
        /// </summary>
        /// <returns>SimpleResponse.<bool>.</returns>
        public SimpleResponse IsUserInterfaceOnAgentMachine()
        {
            try
            {
                string agentMachineName = null;
                // This starts null, so if the callback does not assign it, the ReturnResult check
                // throws and the catch maps that to code 471 rather than 470.
                ServiceReturn getAgentMachinNameResult = null;

                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                        {
                                            getAgentMachinNameResult = serviceProxy.GetAgentMachineName(Session.Instance.SessionToken, out agentMachineName);
                                        });

                // A failed lookup returns 470 with the agent's own result, while a thrown
                // exception returns 471, so the two codes separate an agent-reported failure from
                // a broken call.
                if (getAgentMachinNameResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_470", getAgentMachinNameResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // Machine names are compared ordinally, ignoring case, so "HOST01" and "host01"
                // match. A null agent name compares unequal and yields false.
                var isUserInterfaceOnAgentMachine = System.Environment.MachineName.Equals(agentMachineName, StringComparison.OrdinalIgnoreCase);

                // The boolean is serialized as JSON, so the payload is the text true or false.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(isUserInterfaceOnAgentMachine));
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_471", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Start the migration tool.
        /// </summary>
        /// <returns>SimpleResponse<string>.</returns>
        public SimpleResponse StartProfileMigrationTool()
        {
            try
            {
                // The null check below covers a callback that never assigns serviceReturn. Unlike
                // the other agent calls here, StartProfileMigrationTool is sent no session token.
                ServiceReturn serviceReturn = null;
                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                        {
                                            serviceReturn = serviceProxy.StartProfileMigrationTool();
                                        });
                if (serviceReturn == null || serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_493", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // ReturnData is passed back as its ToString text. An exception here lands in the
                // catch, which uses code 001, while an agent-side failure uses 493.
                return ResponseMapper.MapSuccess(serviceReturn.ReturnData.ToString());
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Gets the proxy settings.
        /// </summary>
        /// <returns>SimpleResponse&lt;System.String&gt;.</returns>
        public SimpleResponse GetProxySettings()
        {
            try
            {
                // Null after the connection means the callback did not assign a result, and that
                // is treated like an agent failure.
                ServiceReturn<Contracts.Data.Config.ProxyData> serviceReturn = null;
                this.proxy.OpenConnection(
                                    Session.Instance.AgentServiceConnectionDetails,
                                    serviceProxy =>
                                    {
                                        serviceReturn = serviceProxy.GetProxySettings(Session.Instance.SessionToken);
                                    });
                if (serviceReturn == null || serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_493", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
                }

                // ProxyMapper converts the agent's proxy data before serialization, so the client
                // receives the mapped shape rather than the agent contract. Every failure path in
                // this method uses code 493.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ProxyMapper.Map(serviceReturn.ReturnData)));
            }
            catch (Exception exception)
            {
                this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, exception);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_493", ServiceReturnResult.Fail, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }
    }
}
