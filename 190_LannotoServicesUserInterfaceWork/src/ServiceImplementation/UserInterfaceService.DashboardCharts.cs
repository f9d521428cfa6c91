/*
 * Serves the dashboard's upcoming-events list and charts by calling the agent service and
 * returning the results as JSON. Each method opens a connection through the shared proxy with the
 * current session's agent connection details and token. It calls one agent operation that fills an
 * out list and checks the returned ServiceReturn, then wraps the mapped, JSON-serialized data in a
 * SimpleResponse. A non-success return becomes a page-alert failure with one error code, and any
 * thrown exception is traced and mapped to a second code. The chart calls pass the query filters
 * straight through and use the report-generation timeout, while the upcoming-events call uses the
 * default timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        #region IUserInterfaceDashboard

        /// <summary>
        /// Builds one brief per distinct future time at which a backup, an offsite copy or both are
        /// scheduled, labelled by which of those fall at that time.
        /// </summary>
        public Interface.Dto.SimpleResponse GetUpcomingEvents()
        {
            try
            {
                var upcomingEventBriefs = new List<Interface.Dto.UpcomingEventBrief>();
                // Starts as an empty list so the variable is never null; the agent call's out
                // argument replaces it.
                IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> virtualMachineSummaryList = new List<Contracts.Data.HostManagement.VirtualMachineSummary>();

                //Get Next Backup Times
                ServiceReturn eventsResult = null;

                // eventsResult is assigned only inside this callback, so if it is still null
                // afterwards the check below throws and the catch returns error 306 instead.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    eventsResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken,
                        new List<Vmb.SharedContracts.Data.Config.ClusterVmIdentifier>(),
                        out virtualMachineSummaryList);
                }, timeoutType: ServiceTimeoutType.Default);

                if (eventsResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_305", eventsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: eventsResult);
                }

                // Keeps summaries whose next backup is now or later and groups them by that exact
                // time, e.g. three machines at 02:00 and one at 03:00 give two groups holding 3
                // and 1 summaries.
                var nextBackups = virtualMachineSummaryList
                    .Where(x => x.NextBackupTime != null && x.NextBackupTime.Value >= DateTime.Now)
                    .GroupBy(x => x.NextBackupTime, (key, x) => new KeyValuePair<DateTime?, List<Contracts.Data.HostManagement.VirtualMachineSummary>>(key, x.ToList()))
                    .ToList();

                // Same grouping for offsite copies; DateTime.Now is read per element, so a time
                // passing during the query can drop out.
                var nextOffsiteCopies = virtualMachineSummaryList
                    .Where(x => x.NextOffsiteCopyTime != null && x.NextOffsiteCopyTime.Value >= DateTime.Now)
                    .GroupBy(x => x.NextOffsiteCopyTime, (key, x) => new KeyValuePair<DateTime?, List<Contracts.Data.HostManagement.VirtualMachineSummary>>(key, x.ToList()))
                    .ToList();

                // Splits the keys into three disjoint sets by exact DateTime equality: backups at
                // 02:00 and 03:00 with copies at 03:00 and 05:00 give backup-only 02:00, copy-only
                // 05:00 and both 03:00.
                var backupsOnly = nextBackups.Where(b => nextOffsiteCopies.All(o => o.Key != b.Key));
                var offsiteCopyOnly = nextOffsiteCopies.Where(o => nextBackups.All(b => b.Key != o.Key));
                // The combined entries come from nextBackups, so each carries only the machines
                // from the backup group at that time, not those from the offsite-copy group.
                var backupAndOffsiteCopy = nextBackups.Where(b => nextOffsiteCopies.Any(o => o.Key == b.Key));

                // Each group is rewrapped as a new pair and mapped with the event type that
                // matches its set.
                upcomingEventBriefs.AddRange(backupsOnly.Select(backup => Mappers.UpcomingEventMapper.Map(new KeyValuePair<DateTime?, List<Contracts.Data.HostManagement.VirtualMachineSummary>>(backup.Key, backup.Value), Helpers.UpcomingEventType.BackupOnly)));

                upcomingEventBriefs.AddRange(offsiteCopyOnly.Select(backup => Mappers.UpcomingEventMapper.Map(new KeyValuePair<DateTime?, List<Contracts.Data.HostManagement.VirtualMachineSummary>>(backup.Key, backup.Value), Helpers.UpcomingEventType.OffsiteCopyOnly)));

                upcomingEventBriefs.AddRange(backupAndOffsiteCopy.Select(backup => Mappers.UpcomingEventMapper.Map(new KeyValuePair<DateTime?, List<Contracts.Data.HostManagement.VirtualMachineSummary>>(backup.Key, backup.Value), Helpers.UpcomingEventType.BackupFollowedByOffsiteCopy)));

                // The three sets are sorted together by EventStart, latest first, before
                // serialization.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(upcomingEventBriefs.OrderByDescending(x => x.EventStart)));
            }
            catch (Exception ex)
            {
                // Thrown errors are only traced; the response carries the bare code with none of
                // the ServiceReturn details used on the failure path above.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_306");
            }
        }

        /// <summary>
        /// Returns pie-chart data for backup drive status, filtered by retention and encryption
        /// allocation, date range, machines and user dates.
        /// </summary>
        public Interface.Dto.SimpleResponse PlotBackupDriveStatus(Interface.Dto.ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var backupSizePieChartList = new List<Contracts.Data.History.BackupSizePieChart>();

                ServiceReturn plotResult = null;
                // Uses the report-generation timeout rather than the default, as all the chart
                // calls here do.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    plotResult = serviceProxy.PlotBackupDriveStatus(Session.Instance.SessionToken, chartQueryBrief.RetentionSetAllocation, chartQueryBrief.EncryptionSetAllocation, chartQueryBrief.StartDate, chartQueryBrief.EndDate, chartQueryBrief.VirtualMachines, chartQueryBrief.UserDates, out backupSizePieChartList);
                }, timeoutType: ServiceTimeoutType.ReportGeneration);

                if (plotResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_307", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: plotResult);
                }

                // The agent's list is mapped as returned, with no sorting, unlike the trend charts
                // below.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ChartMapper.Map(backupSizePieChartList)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_308");
            }
        }

        /// <summary>
        /// Returns per-day total backup size trend data for the same filters as the drive status
        /// chart.
        /// </summary>
        public Interface.Dto.SimpleResponse PlotTotalBackupSizePerDay(Interface.Dto.ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var totalBackupSizeChartList = new List<Contracts.Data.History.TrendBackupSizeChart>();

                ServiceReturn plotResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    plotResult = serviceProxy.PlotTotalBackupSizePerDay(Session.Instance.SessionToken, chartQueryBrief.RetentionSetAllocation, chartQueryBrief.EncryptionSetAllocation, chartQueryBrief.StartDate, chartQueryBrief.EndDate, chartQueryBrief.VirtualMachines, chartQueryBrief.UserDates, out totalBackupSizeChartList);
                }, timeoutType: ServiceTimeoutType.ReportGeneration);

                if (plotResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_309", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: plotResult);
                }

                // Sorted ascending by OnDate so the trend plots chronologically whatever order the
                // agent returns.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ChartMapper.Map(totalBackupSizeChartList.OrderBy(x => x.OnDate).ToList())));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_310");
            }
        }

        /// <summary>
        /// Returns per-day transferred data; unlike the size charts it passes the local storage
        /// allocation and unit multiplier instead of retention and encryption allocation.
        /// </summary>
        public Interface.Dto.SimpleResponse PlotDataBackedUpPerDay(Interface.Dto.ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var dataBackedUpPerDayChartList = new List<Contracts.Data.History.TrendBackupTransferChart>();

                ServiceReturn plotResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    plotResult = serviceProxy.PlotDataBackedUpPerDay(Session.Instance.SessionToken, chartQueryBrief.LocalStorageAllocation, chartQueryBrief.UnitMultiplier, chartQueryBrief.StartDate, chartQueryBrief.EndDate, chartQueryBrief.VirtualMachines, chartQueryBrief.UserDates, out dataBackedUpPerDayChartList);
                }, timeoutType: ServiceTimeoutType.ReportGeneration);

                if (plotResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_313", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: plotResult);
                }

                // Also sorted by OnDate before mapping so the points run oldest to newest.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ChartMapper.Map(dataBackedUpPerDayChartList.OrderBy(x => x.OnDate).ToList())));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_314");
            }
        }

        /// <summary>
        /// Returns average backup duration per day as a Gantt chart whose bars are laid on one
        /// fixed reference day.
        /// </summary>
        public Interface.Dto.SimpleResponse PlotAvgBackupDurationPerDay(Interface.Dto.ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var avgBackupDurationChartList = new List<Contracts.Data.History.TrendBackupDurationChart>();

                ServiceReturn plotResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    // This agent call takes no allocation filters, only the date range, machines
                    // and user dates.
                    plotResult = serviceProxy.PlotAvgBackupDurationPerDay(Session.Instance.SessionToken, chartQueryBrief.StartDate, chartQueryBrief.EndDate, chartQueryBrief.VirtualMachines, chartQueryBrief.UserDates, out avgBackupDurationChartList);
                }, timeoutType: ServiceTimeoutType.ReportGeneration);

                if (plotResult.ReturnResult != ServiceReturnResult.Success)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_311", plotResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, logProvider: logProvider, method: MethodBase.GetCurrentMethod().Name, serviceReturn: plotResult);
                }

                // With no data this empty brief is serialized as is, so the caller gets a
                // successful response with default fields rather than a failure.
                var ganttChart = new Interface.Dto.GanttChartBrief();

                if (avgBackupDurationChartList.Any())
                {
                    // All bars share the fixed day 1900-01-01, which is also passed to the mapper;
                    // the axis spans it from 00:00 to 23:59:59.
                    var maxDate = new DateTime(1900, 01, 01, 0, 0, 0);
                    var plotDurationMinimum = new DateTime(maxDate.Year, maxDate.Month, maxDate.Day, 0, 0, 0);
                    var plotDurationMaximum = new DateTime(maxDate.Year, maxDate.Month, maxDate.Day, 23, 59, 59);

                    // The "yyyy-MM-dd HH:mm" format drops seconds, so the limits serialize as
                    // "1900-01-01 00:00" and "1900-01-01 23:59".
                    ganttChart = new Interface.Dto.GanttChartBrief
                    {
                        MinPlotDate = plotDurationMinimum.ToString("yyyy-MM-dd HH:mm"),
                        MaxPlotDate = plotDurationMaximum.ToString("yyyy-MM-dd HH:mm"),
                        Categories = ChartMapper.Map(avgBackupDurationChartList, maxDate, chartQueryBrief)
                    };
                }

                // Serializes either the populated chart or the empty brief built above.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(ganttChart));
            }
            catch (Exception ex)
            {
                // As in the other methods, the exception is traced under this method's name before
                // a generic failure code is returned.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_312");
            }
        }

        #endregion
    }
}
