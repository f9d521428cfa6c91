namespace Lannoto.UI.Service
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    using Lannoto.Agent.Proxy;
    using Lannoto.UI.Service.Interface;

    using Newtonsoft.Json;

    using Contracts.Interfaces.Logging;
    using Contracts.Properties;

    using Interface.Dto;

    using Lannoto.Agent.Interface.Data;
    using Lannoto.Agent.Interface;

    using Lannoto.Base.Utilities;
    using Lannoto.Base.Utilities.DataSerializers;

    using Contracts.Data.Config;
    using Contracts.Data.History;
    using Contracts.Data.HostManagement;

    using global::Resources.Strings;

    using Helpers;

    using Helpers.FileProtection;

    using Mappers;

    using ServiceModel;

    using JsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;

    /// <summary>
    /// The management service.
    /// </summary>
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Provides a way to destroy the current User Session reset user session variables.
        /// </summary>
        /// <returns>
        /// Returns a success response.
        /// </returns>
        public SimpleResponse ChangeConnection()
        {
            try
            {
                // The token and the connection details are read before Destroy, because Destroy
                // resets the session. Unregistering afterwards depends on these captured copies.
                var sessionToken = Session.Instance.SessionToken;

                if (string.IsNullOrEmpty(sessionToken))
                {
                    this.logProvider.Trace(
                        MethodInfo.GetCurrentMethod().Name,
                        string.Format("No active session to close."));

                    // With no token there is nothing to unregister on the agent. The session is
                    // left intact, and the current connection is returned as success.
                    return ResponseMapper.MapSuccess(
                        new JsonSerializer().Serialize(Session.Instance.Connection));
                }

                this.logProvider.Trace(
                    MethodInfo.GetCurrentMethod().Name,
                    string.Format("Attempting to Unregister connection: {0}", sessionToken));

                // Used to Unregister the connection.
                var agentServiceConnectionDetails = Session.Instance.AgentServiceConnectionDetails;

                // Abort error report generation.
                this.AbortErrorReportGeneration();

                // Abort error report upload.
                this.AbortErrorReportUpload();

                // Dispose FLR & Exchange login services.
                this.DisposeFlrAndExchange();

                // Destroy User session.
                Session.Instance.Destroy();

                // The saved connection details are reloaded from the protected file so that the
                // console can reconnect after the session is torn down. If nothing is returned,
                // the Connection left after Destroy is kept.
                var connection =
                    this.providerFactory.FileProtector.UnprotectAndDeserialize<
                        ConnectionBrief>(
                            this.providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);

                if (connection != null)
                {
                    Session.Instance.Connection = connection;
                }

                // Assigned inside the delegate, so it stays null if OpenConnection never runs the
                // callback.
                AgentServiceReturn result = null;

                this.proxy.OpenConnection(
                    agentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        result =
                            serviceProxy
                                .UnregisterConnection(sessionToken);
                    });

                // If the proxy call threw, the catch below takes over. If the delegate did not
                // run, result stays null and this line throws, which also ends in the catch below.
                if (result.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // The token is cleared only when the agent confirms the unregister. On
                    // failure, the reloaded connection keeps whatever token was stored with it.
                    Session.Instance.Connection.SessionToken = null;
                }

                this.logProvider.Trace(
                    MethodInfo.GetCurrentMethod().Name,
                    string.Format(
                        "Unregister connection: {0} : {1}",
                        sessionToken,
                        Enum.GetName(typeof(AgentServiceReturnResult), result.ReturnResult))
                        .ToUpper());

                // On success, the client gets the reloaded connection with the token cleared. On
                // any other agent result, the client gets an error code, and the connection is not
                // sent.
                return result.ReturnResult != AgentServiceReturnResult.Success
                           ? ResponseMapper.MapFail(
                               "ALTERR_USERINTERFACESERVICE_027",
                               result.ReturnResult,
                               ErrorDisplayType.PageAlert,
                               ErrorMessageSeverity.Error,
                               string.Empty,
                               this.logProvider,
                               MethodInfo.GetCurrentMethod().Name,
                               result)
                           : ResponseMapper.MapSuccess(
                               new JsonSerializer().Serialize(Session.Instance.Connection));
            }
            catch (Exception ex)
            {
                // The exception is only traced. The failure response is built without a logger or
                // context, so this path produces no second log entry.
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_028",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Provides a way to get the language in which the Console is displayed.
        /// </summary>
        /// <returns>
        /// Returns a string containing a language code.
        /// </returns>
        public SimpleResponse GetLanguage()
        {
            string language;

            try
            {
                // Any failure while reading the session language falls back to "en", so this
                // method never returns a failure response.
                language = Session.Instance.Language == null ? "en" : Session.Instance.Language.Code;
            }
            catch
            {
                language = "en";
            }

            return ResponseMapper.MapSuccess(language);
        }

        /// <summary>
        /// Used to get the Agent machine name.
        /// </summary>
        /// <returns>
        /// Returns a string with the agent machine name.
        /// </returns>
        public SimpleResponse GetAgentMachine()
        {
            string agentMachineName = string.Empty;

            try
            {
                // A failed agent call is only traced. The client still gets success with an empty
                // machine name.
                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
#pragma warning disable 0618
                        agentMachineName =
                            serviceProxy.GetAgentMachineName();
#pragma warning restore 0618
                    });
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
            }

            return ResponseMapper.MapSuccess(agentMachineName);
        }

        /// <summary>
        /// Provides the path to the log files.
        /// </summary>
        /// <returns>
        /// If successful the path is returned.
        /// </returns>
        public SimpleResponse GetPathToLogs()
        {
            // If the log folder cannot be resolved, success is returned with an empty path rather
            // than an error.
            string pathToLogs;

            try
            {
                pathToLogs = this.providerFactory.ProfileFolderProvider.LogFolderParent;
            }
            catch
            {
                pathToLogs = string.Empty;
            }

            return ResponseMapper.MapSuccess(pathToLogs);
        }

        /// <summary>
        /// Provides the status of the Dashboard Shortcuts.
        /// </summary>
        /// <returns>
        /// Returns a success response with a list of <see cref="DashboardShortcutBrief"/> items.
        /// </returns>
        public SimpleResponse DashboardShortcutStatus()
        {
            try
            {
                var configDashboardShortcuts = new DashboardShortcuts();
                var configGetDashboardFlagsResult = default(GenericReturn);
                var quickSetupCompleted = false;

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        quickSetupCompleted =
                            serviceProxy.IsQuickSetupCompleted();

                        configDashboardShortcuts =
                            serviceProxy.GetDashboardShortcutList();

                        configGetDashboardFlagsResult =
                            serviceProxy.GetDashboardFlags();
                    });

                // When quick setup is complete, the client gets a serialized false instead of a
                // shortcut list. The shortcut list and flags are still fetched in the same
                // connection, but they are ignored here.
                if (quickSetupCompleted)
                {
                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(false));
                }

                // Only reached when quick setup is not complete. A failed flags call fails the
                // whole request, even though the flags result is not used any further below.
                if (configGetDashboardFlagsResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_029",
                        configGetDashboardFlagsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        configGetDashboardFlagsResult);
                }

                var response =
                    DashboardMapper.Map(
                        configDashboardShortcuts,
                        this.providerFactory.ProductBrandManager.VmWareBetaMode);

                // Usually delta changes are only made live and not stored, so when the dashboard is refreshed, somewhere
                // the list gets recreated with server value, which is EMPTY state.
                // This is done to ensure that the REAL scenario is handled also, this could be the case where the file just
                // doesn't exist or scenario where the information has been lost, From a user perspective this could be a
                // re-installation so a check is placed to ensure that QuickSetup is not complete. QuickSetup being complete
                // will indicate the user that this is not a fresh install thus indicating an existing environment.
                // Using this check will ensure that we don't mark QuickSetup as not being completed in a running environment. When
                // the data is lost and a user reinstalls Lannoto Backup we don't want to lose the QuickSetup state.
                if (response.All(x => x.State != DashboardShortcutState.NotCreated))
                {
                    // No shortcut is left NotCreated while quick setup is still incomplete. The
                    // agent is told that quick setup is complete, and the client gets false, the
                    // same reply as the already-completed case above.
                    this.proxy.OpenConnection(
                        Session.Instance.AgentServiceConnectionDetails,
                        delegate(IAgentService serviceProxy)
                        {
                            serviceProxy.NotifyQuickSetupCompleted();
                        });

                    return ResponseMapper.MapSuccess(new JsonSerializer().Serialize(false));
                }

                return ResponseMapper.MapSuccess(
                    new JsonSerializer().Serialize(response));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_030",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Provides a list of upcoming backup and offsite copy events.
        /// </summary>
        /// <returns>
        /// Returns a list of <see cref="UpcomingEventBrief"/> .
        /// </returns>
        public SimpleResponse GetUpcomingEvents()
        {
            try
            {
                var response = new List<UpcomingEventBrief>();

                var virtualMachineSummaryList = new List<VirtualMachineSummary>();
                var eventsResult = default(GenericReturn);

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        virtualMachineSummaryList =
                            serviceProxy.GetVirtualMachineSummaryList();

                        // The event result decides success or failure for the whole list. The
                        // summary list is always used as returned, whatever this result is.
                        eventsResult =
                            serviceProxy.UpdateServiceEvent();
                    });

                if (eventsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // Only machines whose next backup is now or later are kept. Machines that
                    // share exactly the same start time form one group, so one event lists all of
                    // them.
                    var nextBackups =
                        virtualMachineSummaryList
                            .Where(x => x.NextBackupTime != null && x.NextBackupTime.Value >= DateTime.Now)
                            .GroupBy(x => x.NextBackupTime)
                            .Select(x => new KeyValuePair<DateTime?, List<VirtualMachineSummary>>(x.Key, x.ToList()))
                            .ToList();

                    // Offsite copies are grouped the same way by their exact next copy time.
                    // Because times must match exactly, 10:00:00 and 10:00:01 become two separate
                    // events.
                    var nextOffsiteCopies =
                        virtualMachineSummaryList
                            .Where(
                                x => x.NextOffsiteCopyTime != null && x.NextOffsiteCopyTime.Value >= DateTime.Now)
                            .GroupBy(x => x.NextOffsiteCopyTime)
                            .Select(x => new KeyValuePair<DateTime?, List<VirtualMachineSummary>>(x.Key, x.ToList()))
                            .ToList();

                    // Backup only.
                    var backups =
                        nextBackups.Where(
                            x => !nextOffsiteCopies.Select(
                                o => o.Key).Contains(x.Key));

                    // Copy Only.
                    var copies = nextOffsiteCopies.Where(
                        x => !nextBackups.Select(
                            o => o.Key).Contains(x.Key));

                    // Both.
                    var both = nextBackups.Where(
                        x => nextOffsiteCopies.Select(o => o.Key).Contains(x.Key));

                    // The groups are classified by time key alone. Example: backups at 10:00 and
                    // 12:00 and a copy at 12:00 give a BackupOnly event at 10:00 and a
                    // BackupFollowedByOffsiteCopy event at 12:00. The 12:00 event holds the backup
                    // group's machines only.
                    response.AddRange(
                        backups.Select(
                            (KeyValuePair<DateTime?, List<VirtualMachineSummary>> backup) =>
                            UpcomingEventMapper.Map(backup, UpcomingEventType.BackupOnly)));

                    response.AddRange(
                        copies.Select(
                            (KeyValuePair<DateTime?, List<VirtualMachineSummary>> backup) =>
                            UpcomingEventMapper.Map(backup, UpcomingEventType.OffsiteCopyOnly)));

                    response.AddRange(
                        both.Select(
                            (KeyValuePair<DateTime?, List<VirtualMachineSummary>> backup) =>
                            UpcomingEventMapper.Map(backup, UpcomingEventType.BackupFollowedByOffsiteCopy)));
                }
                else
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_305",
                        eventsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        eventsResult);
                }

                // Events are sent latest first. Event order within the response list does not
                // matter, because the list is sorted here.
                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(
                        response.OrderByDescending(x => x.EventStart)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_306",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Provides a list of chart items ready to be plotted .
        /// </summary>
        /// <param name="chartQueryBrief">
        /// Class used to query for charts.
        /// </param>
        /// <returns>
        /// Returns a list of backup drive chart items.
        /// </returns>
        public SimpleResponse PlotBackupDriveStatus(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var backupSizePieChartList = new List<BackupSizePieChart>();
                var plotResult = default(GenericReturn);

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        // The long timeout is used because building the chart on the agent may
                        // take longer than a normal call.
                        plotResult =
                            serviceProxy.PlotBackupDriveStatus(
                                out backupSizePieChartList);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                if (plotResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_307",
                        plotResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        plotResult);
                }

                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(
                        ChartMapper.Map(backupSizePieChartList)));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_308",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Provides a list of chart items ready to be plotted .
        /// </summary>
        /// <param name="chartQueryBrief">
        /// Class used to query for charts.
        /// </param>
        /// <returns>
        /// Returns a list of total backup size chart items ordered by date.
        /// </returns>
        public SimpleResponse PlotTotalBackupSizePerDay(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var totalBackupSizeChartList = new List<TrendBackupSizeChart>();
                var plotResult = default(GenericReturn);

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        plotResult =
                            serviceProxy.PlotTotalBackupSizePerDay(
                                out totalBackupSizeChartList);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                if (plotResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_309",
                        plotResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        plotResult);
                }

                // The rows are sorted by date here, so the chart reads left to right in time
                // whatever order the agent returns.
                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(
                        ChartMapper.Map(
                            totalBackupSizeChartList
                                .OrderBy(x => x.Date)
                                .ToList())));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_310",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }

        /// <summary>
        /// Provides a list of chart items ready to be plotted .
        /// </summary>
        /// <param name="chartQueryBrief">
        /// Class used to query for charts.
        /// </param>
        /// <returns>
        /// Returns a list of data backed up per day chart items ordered by date.
        /// </returns>
        public SimpleResponse PlotDataBackedUpPerDay(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var dataBackedUpPerDayChartList = new List<TrendBackupTransferChart>();
                var plotResult = default(GenericReturn);

                this.proxy.OpenConnection(
                    Session.Instance.AgentServiceConnectionDetails,
                    delegate(IAgentService serviceProxy)
                    {
                        plotResult =
                            serviceProxy.PlotDataBackedUpPerDay(
                                out dataBackedUpPerDayChartList);
                    },
                    timeoutType: AgentServiceClientManager.AgentServiceTimeoutType.Long);

                if (plotResult.ReturnResult != AgentServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail(
                        "ALTERR_USERINTERFACESERVICE_313",
                        plotResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        this.logProvider,
                        MethodInfo.GetCurrentMethod().Name,
                        plotResult);
                }

                // The rows are sorted by date for plotting, the same as for the total backup size
                // chart.
                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(
                        ChartMapper.Map(
                            dataBackedUpPerDayChartList
                                .OrderBy(x => x.Date)
                                .ToList())));
            }
            catch (Exception ex)
            {
                this.logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_314",
                    AgentServiceReturnResult.UnhandledException,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty,
                    null,
                    null,
                    null);
            }
        }
    }
}
