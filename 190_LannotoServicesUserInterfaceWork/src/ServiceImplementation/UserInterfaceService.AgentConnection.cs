/*
 * Manages the console's session with an agent: connecting, unregistering, forgetting saved
 * settings, and a few session queries for the UI. AttemptConnect first tears down any live session
 * through ChangeConnection, then makes proxy round trips in order: it fetches session data,
 * registers the connection and, for remote connections, checks profile migration status. The
 * result is stored in the shared Helpers.Session singleton. ChangeConnection reads its token and
 * details from that singleton, stops error report and FLR/Exchange work, destroys it, reloads the
 * saved connection brief from the protected profile file and unregisters on the agent. Most
 * methods log failures and return a SimpleResponse carrying an error code instead of throwing.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface.Data;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Configs = Lannoto.Contracts.Data.Config;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService :
        IUserInterfaceService,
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
        /// Validates the specified connection brief dto with the specified agent
        /// <para>Creates session level cache of current connection</para>
        /// <para>Returns a Session ID</para>
        /// </summary>
        public Interface.Dto.SimpleResponse AttemptConnect(Interface.Dto.ConnectionBrief connection)
        {
            // The catches below choose the error code by exception type: MessageSecurityException
            // gives 303, AuthenticationException gives 514 or 304, and anything else gives 025.
            try
            {
                // A stored session token means a connection is already registered.
                // ChangeConnection(false) unregisters it but keeps persistent connections.
                // ChangeConnection returns its own failures as a response, so a failed unregister
                // does not stop this attempt.
                if (!string.IsNullOrEmpty(Helpers.Session.Instance.SessionToken))
                {
                    this.ChangeConnection(false);
                }

                AgentServiceSessionData result = null;
                // Only Type 1 with RememberSettings uses a default-constructed
                // AgentConnectionDetails; every other combination maps the brief. For example,
                // Type 2 with RememberSettings true still maps it.
                var agentConnectionDetails = connection.Type == 1
                    && connection.RememberSettings
                        ? new AgentConnectionDetails()
                        : AgentConnectionMapper.Map(connection);

                // This first round trip only reads session data; registration is attempted only
                // when it reports Success.
                this.proxy.OpenConnection(agentConnectionDetails,
                    proxyDlg => result = proxyDlg.GetSessionData());

                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    AgentServiceSessionData agentServiceSessionData = new AgentServiceSessionData();
                    string otherIpConnected = "";
                    string protocolVersionRequired = "";
                    // RegisterConnection reports, through out parameters, the address of another
                    // connected console and a required protocol version. Both are used only to
                    // extend the failure message below.
                    this.proxy.OpenConnection(agentConnectionDetails, proxyDlg => agentServiceSessionData = proxyDlg.RegisterConnection(out otherIpConnected, out protocolVersionRequired));

                    if (agentServiceSessionData.ReturnResult == ServiceReturnResult.Success)
                    {
                        // On success the brief receives the session's product version and the new
                        // token. The agent's returned password replaces the brief's password only
                        // when RememberSettings is set.
                        connection.ProductVersion = Helpers.Session.Instance.ProductVersion;
                        connection.SessionToken = agentServiceSessionData.SessionToken;
                        if (connection.RememberSettings)
                        {
                            connection.Password = agentServiceSessionData.Password;
                        }

                        // The stored connection details are mapped again from the brief as updated
                        // above, rather than reusing the details built at the start of the method.
                        Helpers.Session.Instance.Connection = connection;
                        Helpers.Session.Instance.AgentServiceConnectionDetails = AgentConnectionMapper.Map(connection);
                        // Errors in the profile migration check are only logged, and the connect
                        // still returns success.
                        try
                        {
                            // Type 2 is treated as remote. Only remote connections query migration
                            // status, and the authentication failure code also depends on this
                            // type.
                            var isConnectionRemote = connection.Type == 2;
                            var corruptionDetected = false;
                            Result<ProfileMigrationSupport> profileMigrationStatus = null;
                            this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                            {
                                if (isConnectionRemote)
                                {
                                    profileMigrationStatus = serviceProxy.RestoreEngine.GetProfileMigrationStatus();
                                }
                            });

                            // The connect is refused only when all of these hold: the connection
                            // is remote, the status call succeeded, data is present, a V8 profile
                            // is supported and it is not yet migrated. If the status call fails,
                            // the connect goes through.
                            if (isConnectionRemote && profileMigrationStatus != null && profileMigrationStatus.ReturnResult == ServiceReturnResult.Success)
                            {
                                var status = profileMigrationStatus.ReturnData;
                                if (status != null && status.IsV8ProfileSupported && !status.ProfileAlreadyMigrated)
                                {
                                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Remote profile needs to be migrated, failing connect to remote");
                                    // By this point Session.Instance already holds this connection
                                    // and the agent has registered it; this return does not
                                    // unregister it.
                                    return ResponseMapper.MapFail(
                                        "ALTERR_USERINTERFACESERVICE_PROFILE_MIGRATION_REQUIRED",
                                        ServiceReturnResult.Error,
                                        ErrorDisplayType.PageAlert,
                                        ErrorMessageSeverity.Error,
                                        String.Empty);
                                }
                            }

                            Helpers.Session.Instance.DataCorruptionDetected = corruptionDetected;
                        }
                        catch (Exception e)
                        {
                            this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Error whilst checking for backup corruption. ERROR: {0}", e));
                        }

                        // The success response carries the agent's new session token as its data.
                        return ResponseMapper.MapSuccess(string.Empty, agentServiceSessionData.SessionToken);
                    }

                    // AuthorizationFailed is thrown rather than mapped here, so the
                    // AuthenticationException catch picks code 514 for remote connections or 304
                    // otherwise.
                    if (agentServiceSessionData.ReturnResult == ServiceReturnResult.AuthorizationFailed)
                    {
                        throw new System.Security.Authentication.AuthenticationException("ALTERR_USERINTERFACESERVICE_023");
                    }

                    var response = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_023", agentServiceSessionData.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, agentServiceSessionData);

                    // Add some additional info about the host machine if connection shares local session
                    if (!String.IsNullOrEmpty(otherIpConnected))
                    {
                        response.ErrorMessage = $"{response.ErrorMessage} ({(otherIpConnected.ToLower().Trim() == "localhost" || otherIpConnected.ToLower().Trim() == "127.0.0.1" ? UiStrings.str_Console_connected_locally : otherIpConnected)})";
                    }

                    // For a version mismatch the required protocol version is appended in a second
                    // pair of parentheses, so both suffixes can appear together.
                    if (agentServiceSessionData.ReturnResult == ServiceReturnResult.AgentVersionMismatch && !string.IsNullOrEmpty(protocolVersionRequired))
                    {
                        response.ErrorMessage = $"{response.ErrorMessage} ({protocolVersionRequired})";
                    }


                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, response.ErrorMessage);

                    return response;
                }

                // GetSessionData did not succeed, so no registration was attempted and code 024 is
                // returned with the agent's result.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_024", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, result);
            }
            catch (MessageSecurityException ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_303", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
            catch (System.Security.Authentication.AuthenticationException aex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, aex);
                return ResponseMapper.MapFail(connection.Type == 2 ? "ALTERR_USERINTERFACESERVICE_514" : "ALTERR_USERINTERFACESERVICE_304", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_025", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        /// <summary>
        /// Remember console and agent connection details
        /// </summary>
        /// <param name="toggle">True to remember, False to forget</param>
        /// <returns>SimpleResponse</returns>
        public Interface.Dto.SimpleResponse ForgetConnection(bool toggle)
        {
            try
            {
                // Reads the saved brief from the protected file in the profile folder, sets
                // RememberSettings to the toggle, then writes the brief back to the same path.
                Interface.Dto.ConnectionBrief con = this.fileProtector.UnprotectAndDeserialize<Interface.Dto.ConnectionBrief>(this.providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
                con.RememberSettings = toggle;
                this.fileProtector.SerializeAndProtect<Interface.Dto.ConnectionBrief>(con, this.providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            // Returns success with "True" whatever the toggle value and even when reading or
            // writing failed above.
            return ResponseMapper.MapSuccess(true.ToString());
        }

        public Interface.Dto.SimpleResponse ChangeConnection(bool removePersistentConnections = false)
        {
            try
            {
                // The token and connection details are copied to locals before Destroy, so the
                // unregister call does not depend on what Destroy leaves in the session.
                string inSessionSessionToken = Helpers.Session.Instance.SessionToken;

                if (!string.IsNullOrEmpty(inSessionSessionToken))
                {
                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Attempting to Unregister connection: " + inSessionSessionToken);

                    AgentConnectionDetails agentConnectionDetails = Helpers.Session.Instance.AgentServiceConnectionDetails;
                    // Error report generation, upload and FLR/Exchange resources are stopped
                    // before the session state is destroyed.
                    this.AbortErrorReportGeneration();
                    this.AbortErrorReportUpload();
                    this.DisposeFlrAndExchange();
                    Helpers.Session.Instance.Destroy();

                    // When a saved brief exists it becomes the session's Connection, so the JSON
                    // returned below reflects the saved details.
                    Interface.Dto.ConnectionBrief con = this.fileProtector.UnprotectAndDeserialize<Interface.Dto.ConnectionBrief>(this.providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
                    if (con != null)
                    {
                        Helpers.Session.Instance.Connection = con;
                    }

                    ServiceReturn result = null;
                    this.proxy.OpenConnection(agentConnectionDetails,
                        serviceProxy =>
                        {
                            result = serviceProxy.UnregisterConnection(inSessionSessionToken, removePersistentConnections);
                        });

                    // The token is cleared only on success, and on the Connection now in the
                    // session, which is the brief loaded from disk when one existed.
                    if (result.ReturnResult == ServiceReturnResult.Success)
                    {
                        Helpers.Session.Instance.Connection.SessionToken = null;
                    }

                    this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ("Unregister connection: " + inSessionSessionToken + " : " + Enum.GetName(typeof(ServiceReturnResult), result.ReturnResult))
                        .ToUpper());

                    // Success returns the session Connection as JSON; any other agent result maps
                    // to code 027.
                    return result.ReturnResult != ServiceReturnResult.Success
                        ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_027", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, result)
                        : ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(Helpers.Session.Instance.Connection));
                }

                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, @"No active session to close.");
                // With no active session the current Connection is still serialized; a null
                // Connection serializes as "null".
                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(Helpers.Session.Instance.Connection));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_028", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }

        public Interface.Dto.SimpleResponse GetLanguage()
        {
            string lang;
            try
            {
                // Falls back to "en" when no language is set or reading it throws.
                lang = Helpers.Session.Instance.Language == null ? "en" : Helpers.Session.Instance.Language.Code;
            }
            catch
            {
                lang = "en";
            }

            return ResponseMapper.MapSuccess(lang);
        }

        public Interface.Dto.SimpleResponse GetConnectionInfo()
        {
            string agentMachineName = "";
            try
            {
                // A failed call leaves the machine name empty, and the method still reports
                // success.
                this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, proxyDlg => agentMachineName = proxyDlg.GetMachineName());
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            // Joins the machine name and product version with the "[¦]" separator; an empty
            // machine name makes the string start with the separator.
            return ResponseMapper.MapSuccess(agentMachineName + "[¦]" + Helpers.Session.Instance.ProductVersion);
        }

        public Interface.Dto.SimpleResponse GetPathToLogs()
        {
            string logPath;
            try
            {
                // Any exception while resolving the log folder returns an empty path.
                logPath = this.providerFactory.ProfileFolderProvider.LogFolderParent;
            }
            catch
            {
                logPath = "";
            }

            return ResponseMapper.MapSuccess(logPath);
        }

        /// <summary>
        /// Return the HTML code for a response for the http request for live chat
        /// </summary>
        public Message LiveChat()
        {
            string html = UiStrings.LiveChatHtml;
            // WebOperationContext.Current is only available inside a WCF web operation; nothing
            // here catches a failure.
            return WebOperationContext.Current.CreateTextResponse(html, "text/html");
        }

        /// <summary>
        /// This is called on open gui to set the flag that indicates if the quick setup panel needs to remain open or closed by default.
        /// </summary>
        public Interface.Dto.SimpleResponse DashboardShortcutStatus()
        {
            try
            {
                var dashboardShortcuts = new Configs.DashboardShortcuts();
                Result<string> configGetDashboardFlagsResult = null;
                Configs.Result<int> whatsNewBannerDismissed = null;
                var quickSetupCompleted = false;

                this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, proxyDlg =>
                {
                    // All four agent calls share one connection. The first signals that the
                    // service is running, passing the session token and the ping timeout in whole
                    // minutes.
                    proxyDlg.ConfigSignalServiceRunning(Helpers.Session.Instance.SessionToken, (int)ApplicationBindingWorker.PingTimeoutPeriodInMinutes);

                    dashboardShortcuts = proxyDlg.ConfigGetDashboardShortcutRestoreCompleted();

                    configGetDashboardFlagsResult = proxyDlg.ConfigGetDashboardFlags(Configs.ApplicationSettings.QuickSetupCompleted);

                    whatsNewBannerDismissed = proxyDlg.ConfigGetInt(Configs.ApplicationSettings.WhatsNewBannerDismissal);
                });

                // Only the flags result is checked; a null result, meaning the callback did not
                // assign it, passes through to the mapping.
                if (configGetDashboardFlagsResult != null
                    && configGetDashboardFlagsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_029", configGetDashboardFlagsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, this.logProvider, MethodBase.GetCurrentMethod().Name, configGetDashboardFlagsResult);
                }

                var whatsNewBannerDismissalDayNumber = 0;
                // The banner value is a day number. A null, blank or unparsable value gives 0. For
                // example, "17" gives 17 and "abc" gives 0.
                if (whatsNewBannerDismissed != null && !string.IsNullOrWhiteSpace(whatsNewBannerDismissed.Value) && !int.TryParse(whatsNewBannerDismissed.Value, out whatsNewBannerDismissalDayNumber))
                {
                    whatsNewBannerDismissalDayNumber = 0;
                }

                var toReturn = DashboardMapper.Map(dashboardShortcuts, quickSetupCompleted, whatsNewBannerDismissalDayNumber);

                // When every shortcut is Dismissed, the agent's flag is saved as "True" and the
                // response is marked complete. All returns true for an empty collection, so no
                // shortcuts also counts as complete.
                if (toReturn.DashboardShortcuts.All(shortcut => shortcut.Result == Configs.DashboardShortcutResult.Dismissed))
                {
                    this.proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, proxyDlg =>
                    {
                        proxyDlg.ConfigSetFlag(Configs.ApplicationSettings.QuickSetupCompleted, true.ToString());
                    });

                    toReturn.QuickSetupCompleted = true;
                }

                // The mapped dashboard state, including any completion set just above, is returned
                // as JSON.
                return ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(toReturn));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // Any exception, including a failed proxy connection, maps to code 030.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_030", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, String.Empty);
            }
        }
    }
}
