/*
 * Exposes the dashboard's HTTP GET and POST endpoints under api/Dashboard, each marked with the
 * JsonWebToken attribute, and shapes data from the injected agent service into JSON for the UI.
 * One endpoint reports quick-setup shortcut progress and can persist the completed flag. Another
 * groups virtual machines by their next backup and offsite-copy times into upcoming events. The
 * remaining endpoints map a chart query, ask the agent service for chart rows, and map them to
 * chart DTOs. Every action follows the same pattern: a service failure returns MapFail with its
 * own error code, and any exception is traced and turned into a second, distinct MapFail code.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    #region Namespaces

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http;
    using System.Web.Http.Results;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Dto;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Services.Agent.Worker.Attributes;
    using Lannoto.Services.Agent.Worker.Helpers;
    using Lannoto.Services.Agent.Worker.Mappers;
    using Newtonsoft.Json;
    using Global = Lannoto.Contracts.Data.Config.Global;
    using Tracer = Common.Tracing.Tracer;

    #endregion

    [RoutePrefix("api/Dashboard")]
    public class DashboardController : BaseController
    {
        /// <summary>
        /// Agent service supplied through the constructor; every action reads configuration or
        /// chart data through it.
        /// </summary>
        private readonly IAgentService agentService;

        public DashboardController(IAgentService agentService)
        {
            this.agentService = agentService;
        }

        [JsonWebToken]
        [HttpGet]
        [Route("DashboardShortcutStatus")]
        public IHttpActionResult DashboardShortcutStatus()
        {
            try
            {
                // Left as an empty instance when quick setup is already completed, because the
                // flags are then never fetched.
                DashboardShortcuts dashboardShortcuts = new DashboardShortcuts();
                // Stays null when the flags fetch is skipped, which is why the failure check below
                // tests for null first.
                ServiceReturn serviceReturn = null;
                Global whatsNewBanner = null;
                var isQuickSetupCompleted = false;

                // Get the quick start flags
                agentService.ConfigGetGlobalState("QuickSetup_Completed", out isQuickSetupCompleted);

                // Get the whats new banner dismissed flag
                agentService.ConfigGetGlobal(string.Empty, "whatsNewBanner_Dismissed", out whatsNewBanner);

                // If the quick setup has been completed skip this
                if (!isQuickSetupCompleted)
                {
                    serviceReturn = agentService.ConfigGetDashboardFlags(out dashboardShortcuts);
                }

                // Only a fetch that actually ran and did not succeed fails the request.
                if (serviceReturn != null && serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_029", serviceReturn.ReturnResult);
                }
                // The banner dismissal value is read as an integer and falls back to 0 when it is
                // missing, blank or not numeric, so the mapper always receives a number.
                var whatsNewBannerDismissedDate = 0;
                if (whatsNewBanner != null && !string.IsNullOrWhiteSpace(whatsNewBanner.Value) 
                    && !int.TryParse(whatsNewBanner.Value, out whatsNewBannerDismissedDate))
                {
                    whatsNewBannerDismissedDate = 0;
                }
                // The mapper combines the fetched flags, the stored completion state and the
                // banner value into the brief sent to the UI.
                var dashboardShortcutContainerBrief = DashboardMapper.Map(dashboardShortcuts, isQuickSetupCompleted, whatsNewBannerDismissedDate);

                // Mark quick setup as completed once every shortcut is complete
                if (dashboardShortcutContainerBrief.DashboardShortcuts.All(x => x.Status.Equals(ShortcutStatus.Completed)))
                {
                    bool success;
                    // Persisting the flag means later calls read QuickSetup_Completed as true and
                    // skip the flags fetch.
                    agentService.ConfigSetGlobalState(string.Empty, "QuickSetup_Completed", true, out success);
                    dashboardShortcutContainerBrief.QuickSetupCompleted = true;
                }
                return MapSuccess(JsonConvert.SerializeObject(dashboardShortcutContainerBrief));
            }
            catch (Exception ex)
            {
                // The exception is only traced; control falls through to the generic failure
                // below.
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_030", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpGet]
        [Route("GetUpcomingEvents")]
        public IHttpActionResult GetUpcomingEvents()
        {
            // Builds a list of upcoming events, where each distinct future time becomes one event
            // that carries the virtual machines scheduled at that time.
            try
            {
                // Placeholder for list of upcoming events
                List<UpcomingEventBrief> upcomingEvents = new List<UpcomingEventBrief>();

                // Get all the virtual machines
                var allVirtualMachines = agentService.GetVirtualMachineSummary(null);

                // Get upcoming backups
                var nextBackups = allVirtualMachines.Where(x => x.NextBackupTime.HasValue
                    && x.NextBackupTime.Value >= DateTime.Now)
                    .GroupBy(x => (DateTime?)x.NextBackupTime, (key, x) => new { EventStart = key, VirtualMachines = x.ToList() })
                    .ToList();

                // Get upcoming offsite tasks
                var nextOffsiteCopies = allVirtualMachines.Where(x => x.NextOffsiteCopyTime.HasValue
                    && x.NextOffsiteCopyTime.Value >= DateTime.Now)
                    .GroupBy(x => (DateTime?)x.NextOffsiteCopyTime, (key, x) => new { EventStart = key, VirtualMachines = x.ToList() })
                    .ToList();

                // Splits the times into three sets. For example, backups at 10:00 (A, B) and 12:00
                // (C) with offsite copies at 12:00 (C, D) and 14:00 (E) give backup-only 10:00 [A,
                // B], offsite-only 14:00 [E], and backup-then-offsite 12:00.
                var nextBackupOnly = nextBackups.Where(b => nextOffsiteCopies.All(o => o.EventStart != b.EventStart));
                var nextOffsiteOnly = nextOffsiteCopies.Where(o => nextBackups.All(b => b.EventStart != o.EventStart));
                // For a shared time only the backup group's machines are kept, so in the example
                // the 12:00 event lists C and not D.
                var nextBackupFollowedByOffsite = nextBackups.Where(b => nextOffsiteCopies.Any(o => o.EventStart == b.EventStart));

                upcomingEvents.AddRange(nextBackupOnly.Select(backup =>
                    UpcomingEventMapper.Map(
                        new KeyValuePair<DateTime?, List<VirtualMachineSummary>>(backup.EventStart, backup.VirtualMachines),
                        UpcomingEventType.BackupOnly)
                    ));

                upcomingEvents.AddRange(nextOffsiteOnly.Select(backup =>
                    UpcomingEventMapper.Map(
                        new KeyValuePair<DateTime?, List<VirtualMachineSummary>>(backup.EventStart, backup.VirtualMachines),
                        UpcomingEventType.OffsiteCopyOnly)
                    ));

                upcomingEvents.AddRange(nextBackupFollowedByOffsite.Select(backup =>
                    UpcomingEventMapper.Map(
                        new KeyValuePair<DateTime?, List<VirtualMachineSummary>>(backup.EventStart, backup.VirtualMachines),
                        UpcomingEventType.BackupFollowedByOffsiteCopy)
                    ));

                // Events are serialized latest first because of the descending sort on EventStart.
                return MapSuccess(JsonConvert.SerializeObject(upcomingEvents.OrderByDescending(x => x.EventStart)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            // Reached only after an exception has been traced.
            return MapFail("ALTERR_USERINTERFACESERVICE_306", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotBackupDriveStatus")]
        public IHttpActionResult PlotBackupDriveStatus([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // Initialise empty pie chart
                List<Contracts.Data.History.BackupSizePieChart> pieCharts = new List<Contracts.Data.History.BackupSizePieChart>();
                // The query DTO is mapped to the service's query type; the service fills the pie
                // chart rows through the out parameter.
                var errorReturn = agentService.PlotBackupDriveStatus(string.Empty, ChartMapper.Map(chartQueryBrief), out pieCharts);
                // A non-success result is passed through to MapFail together with this action's
                // error code.
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_307", errorReturn.ReturnResult);
                }

                // Map return to dto
                var result = ChartMapper.Map(pieCharts);
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_308", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotTotalBackupSizePerDay")]
        public IHttpActionResult PlotTotalBackupSizePerDay([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // Initialise empty VM chart
                List<Contracts.Data.History.TrendBackupSizeChart> vmCharts = new List<Contracts.Data.History.TrendBackupSizeChart>();
                // Same request flow as the drive status chart, but returning per-day backup size
                // trend rows.
                var errorReturn = agentService.PlotTotalBackupSizePerDay(string.Empty, ChartMapper.Map(chartQueryBrief), out vmCharts);
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_309", errorReturn.ReturnResult);
                }

                // Map return to dto
                var result = ChartMapper.Map(vmCharts.OrderBy(x => x.Date).ToList());
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_310", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotDataBackedUpPerDay")]
        public IHttpActionResult PlotDataBackedUpPerDay([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // Initialise empty VM chart
                List<Contracts.Data.History.TrendBackupTransferChart> vmCharts = new List<Contracts.Data.History.TrendBackupTransferChart>();
                // Same flow again for per-day transferred data; the success path also sorts by
                // Date before mapping.
                var errorReturn = agentService.PlotDataBackedUpPerDay(string.Empty, ChartMapper.Map(chartQueryBrief), out vmCharts);
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_313", errorReturn.ReturnResult);
                }

                // Map return to dto
                var result = ChartMapper.Map(vmCharts.OrderBy(x => x.Date).ToList());
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_314", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotAvgBackupDurationPerDay")]
        public IHttpActionResult PlotAvgBackupDurationPerDay([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // Average durations are returned as a Gantt chart instead of a plain series.
                List<Contracts.Data.History.TrendBackupDurationChart> vmCharts = new List<Contracts.Data.History.TrendBackupDurationChart>();
                var errorReturn = agentService.PlotAvgBackupDurationPerDay(string.Empty, ChartMapper.Map(chartQueryBrief), out vmCharts);
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_311", errorReturn.ReturnResult);
                }

                // Placeholder
                GanttChartBrief ganttChart = new GanttChartBrief();

                // Map return to dto
                if (vmCharts.Any())
                {
                    // A fixed day, 1 January 1900, is used as the plot day, and the same date is
                    // handed to the mapper together with the original query.
                    var epochTime = new DateTime(1900, 1, 1);
                    // MinPlotDate and MaxPlotDate span that one day and come out as 1900-01-01
                    // 00:00 and 1900-01-01 23:59, because the format string drops seconds.
                    ganttChart = new GanttChartBrief()
                    {
                        MinPlotDate = new DateTime(epochTime.Year, epochTime.Month, epochTime.Day, 0, 0, 0).ToString("yyyy-MM-dd HH:mm"),
                        MaxPlotDate = new DateTime(epochTime.Year, epochTime.Month, epochTime.Day, 23, 59, 59).ToString("yyyy-MM-dd HH:mm"),
                        Categories = ChartMapper.Map(vmCharts, epochTime, chartQueryBrief)
                    };
                }

                return MapSuccess(JsonConvert.SerializeObject(ganttChart));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_312", ServiceReturnResult.Error);

        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotCompression")]
        public IHttpActionResult PlotCompression([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var chartQuery = ChartMapper.Map(chartQueryBrief);
                ServiceReturn errorReturn = null;
                List<Contracts.Data.History.CompressionChart> compressionCharts = null;
                errorReturn = agentService.PlotCompression(string.Empty, chartQuery, out compressionCharts);
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_406", errorReturn.ReturnResult);
                }

                // Select is lazy, so each row is mapped while SerializeObject enumerates it; an
                // exception thrown by the mapper is still caught by the handler below.
                var result = compressionCharts.Select(ChartMapper.Map);
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            return MapFail("ALTERR_USERINTERFACESERVICE_407", ServiceReturnResult.Error);
        }

        [JsonWebToken]
        [HttpPost]
        [Route("PlotDeduplicationRatio")]
        public IHttpActionResult PlotDeduplicationRatio([FromBody] ChartQueryBrief chartQueryBrief)
        {
            try
            {
                var chartQuery = ChartMapper.Map(chartQueryBrief);
                ServiceReturn errorReturn = null;
                List<Contracts.Data.History.DeduplicationRatioChart> chart = null;
                // The chart list starts as null and is filled only through the out parameter of
                // the service call.
                errorReturn = agentService.PlotDeduplicationRatio(string.Empty, chartQuery, out chart);
                if (errorReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_427", errorReturn.ReturnResult);
                }
                // Deduplication rows are mapped lazily per row, just like the compression chart,
                // with no sorting applied.
                var result = chart.Select(ChartMapper.Map);
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
            }
            // Reached only after an exception has been traced, giving this endpoint a failure code
            // distinct from the service-failure one.
            return MapFail("ALTERR_USERINTERFACESERVICE_428", ServiceReturnResult.Error);
        }
    }
}
