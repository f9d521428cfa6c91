/*
 * Serves the user interface's chart and job requests by calling the agent service through
 * proxy.OpenConnection, using the session's connection details and token, and turning the results
 * into SimpleResponse objects that carry JSON. Each agent call runs inside a callback that stores
 * the agent's return value in a local. After the connection call, a non-Ok result becomes a
 * failure with its own error code, and any exception is traced and mapped to a second code. The
 * completed-job methods share Session.Instance.ArchiveList and ArchivedJobsQueryToken. They merge
 * agent history into that cached list under a lock and always answer with the whole cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using System.ServiceModel;

using Newtonsoft.Json;

using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Library;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;

using Lannoto.Base.Security;

using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;

using Lannoto.Resources.Strings;

using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Web;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Helpers;
using Lannoto.Base.Utilities.DataSerializers;
using DataJsonSerializer = Lannoto.Base.Utilities.DataSerializers.JsonSerializer;

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        #region Historic_Charts_APIServices
        #region Public_Methods
        #region PlotAvgBackupDuration

        /// <summary>
        /// Returns the average backup duration per day as a JSON array ordered by chart creation
        /// date. It maps the UI query to the agent's query type and asks the agent for trend rows
        /// over a long-timeout connection.
        /// </summary>
        public SimpleResponse PlotAvgBackupDurationPerDay(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                // This empty list is replaced by the out argument of the agent call, so its only
                // role is a definite starting value.
                List<TrendBackupDurationChart> avgBackupDurationChartList = new List<TrendBackupDurationChart>();
                AgentServiceReturn plotResult = null;

                // The agent call runs inside the callback, so plotResult and the chart list are
                // filled only when OpenConnection invokes it. The long timeout type is passed here
                // because trend queries go through the long-timeout path.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        plotResult = serviceProxy.GetTrendBackupDurationChart(Session.Instance.SessionToken,
                            ChartMapper.Map(chartQueryBrief),
                            out avgBackupDurationChartList);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);
                // Any result other than Ok stops before the chart list is touched and returns code
                // 311. The logger, the method name and the full agent result go to the mapper
                // together with the code.
                if (plotResult.ReturnResult != AgentServiceReturnResult.Ok)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_311",
                                    plotResult.ReturnResult,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    "",
                                    logProvider,
                                    MethodBase.GetCurrentMethod().Name,
                                    plotResult);
                }

                // Sorting happens before mapping, so rows dated 3, 1 and 2 leave in the order 1,
                // 2, 3, whatever order the agent returned them in.
                return ResponseMapper.MapSuccess(
                    JsonConvert.SerializeObject(ChartMapper.Map(avgBackupDurationChartList.OrderBy(x => x.ChartCreationDate).ToList())));

            }
            catch (Exception ex)
            {
                // Exceptions from the connection, the agent call, the mapping or serialization all
                // end here and return code 312 after being traced.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                                ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_312",
                                AgentServiceReturnResult.Exception,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error);
            }

        }

        #endregion PlotAvgBackupDuration

        #region PlotCompression

        /// <summary>
        /// Returns compression statistics as JSON. It follows the same call-check-map shape as the
        /// backup duration chart but uses error codes 406 and 407 and does no sorting.
        /// </summary>
        public SimpleResponse PlotCompression(ChartQueryBrief chartQueryBrief)
        {
            try
            {
                AgentServiceReturn plotResult = null;
                List<CompressionChart> compressionCharts = null;
                // The query is mapped before the connection opens, so a mapping exception is
                // caught below without any agent call being made.
                ChartQuery chartQuery = ChartMapper.Map(chartQueryBrief);
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    serviceProxy =>
                    {
                        plotResult = serviceProxy.GetTrendCompressionChart(Session.Instance.SessionToken,
                            chartQuery,
                            out compressionCharts);
                    },
                    null,
                    AgentServiceClientManager.AgentServiceTimeoutType.Long);
                // A non-Ok agent result returns code 406 before compressionCharts is read.
                if (plotResult.ReturnResult != AgentServiceReturnResult.Ok)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_406",
                                    plotResult.ReturnResult,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Error,
                                    "",
                                    logProvider,
                                    MethodBase.GetCurrentMethod().Name,
                                    plotResult);
                }

                //prepare response...
                IEnumerable<CompressionStatsBrief> statsBrief = compressionCharts.Select(ChartMapper.Map);
                // The Select above is lazy, so ChartMapper.Map runs for each chart only while
                // SerializeObject enumerates statsBrief. An exception thrown by the mapper
                // therefore surfaces here and is caught as code 407.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(statsBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_407",
                                AgentServiceReturnResult.Exception,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error);
            }

        }

        #endregion PlotCompression

        #endregion Public_Methods
        #endregion Historic_Charts_APIServices

        #region Public_Methods
        #region Job_APIServices
        /// <summary>
        /// Lists the jobs that have not yet finished by asking the agent for progress entries and
        /// dropping the completed ones.
        /// </summary>
        public SimpleResponse GetActiveJobs()
        {
            try
            {
                List<ProgressContainer> progressList = new List<ProgressContainer>();

                AgentServiceReturn progressResult = null;
                // No timeout type is passed here, so OpenConnection's default applies, unlike the
                // chart calls, which use the long timeout.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    (IAgentService serviceProxy) =>
                    {
                        // The proxy is cast to IAgentProgress to reach GetProgress. If the proxy
                        // does not implement that interface, the cast throws and the catch returns
                        // code 032.
                        progressResult = ((IAgentProgress)serviceProxy).GetProgress(Session.Instance.SessionToken, out progressList);
                    });

                IEnumerable<JobBrief> response;

                // Only an Ok result builds the response; any other result returns code 031 with
                // the agent result attached.
                if (progressResult.ReturnResult == AgentServiceReturnResult.Ok)
                {
                    // Only the Completed status is filtered out, so every other status is reported
                    // as active. The mapping is deferred until serialization below.
                    response = progressList.Where(progress => progress.Status != OperationControllerStatus.Completed)
                                               .Select(progress => JobMapper.MapProgress(progress));
                }
                else
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_031",
                                progressResult.ReturnResult,
                                ErrorDisplayType.PageAlert,
                                ErrorMessageSeverity.Error,
                                "",
                                logProvider,
                                MethodBase.GetCurrentMethod().Name,
                                progressResult);
                }


                // Enumerating response during serialization runs JobMapper.MapProgress, so mapper
                // exceptions also fall into the catch.
                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(response));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // The response carries no job data, only code 032 with an Error severity.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_032",
                                                   AgentServiceReturnResult.Exception,
                                                   ErrorDisplayType.PageAlert,
                                                   ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the finished-job history as the whole cached Session.Instance.ArchiveList,
        /// ordered by operation time. Each call fetches a page of up to 50 entries through a stored
        /// history query token and merges the page into the cache.
        /// </summary>
        public SimpleResponse GetCompletedJobs(bool refresh)
        {
            if (refresh)
            {
                // Clearing the token makes the callback below begin a fresh history query. The
                // cached ArchiveList is kept, so a refresh still takes the GetNewJobHistoryEntries
                // branch when the cache already holds entries.
                Session.Instance.ArchivedJobsQueryToken = null;
            }

            AgentServiceReturn archiveResult = null;
            List<JobBrief> jobList = new List<JobBrief>();
            // jobList is declared outside the try so the catch can serialize whatever was
            // collected before a failure.
            try
            {
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    (IAgentService serviceProxy) =>
                    {
                        // These locals receive out values from the agent; the token is stored in
                        // the session right after each BeginJobHistoryQuery call.
                        string archivedJobsQueryToken, setQueryToken;
                        bool queryTokenValid;
                        // A missing or empty token means no query is open yet, so a new one is
                        // begun and its token stored for later calls.
                        if (string.IsNullOrEmpty(Session.Instance.ArchivedJobsQueryToken))
                        {
                            archiveResult = serviceProxy.BeginJobHistoryQuery(Session.Instance.SessionToken, out archivedJobsQueryToken, null, null, null);
                            Session.Instance.ArchivedJobsQueryToken = archivedJobsQueryToken;
                        }
                        else
                        {
                            // An existing token is checked first. The validity flag is read even
                            // though archiveResult from this check is not tested before it.
                            archiveResult = serviceProxy.IsJobHistoryQueryTokenValid(Session.Instance.SessionToken,
                                                                                     Session.Instance.ArchivedJobsQueryToken,
                                                                                     out queryTokenValid);
                            // A token the agent reports as invalid is replaced by a freshly begun
                            // query, and archiveResult then reflects that begin call.
                            if (!queryTokenValid)
                            {
                                archiveResult = serviceProxy.BeginJobHistoryQuery(Session.Instance.SessionToken,
                                                                                  out setQueryToken,
                                                                                  null,
                                                                                  null,
                                                                                  null);
                                Session.Instance.ArchivedJobsQueryToken = setQueryToken;
                            }
                        }
                        // Entries are fetched only when the begin or validation step returned Ok.
                        // Otherwise jobList stays empty and the failure check after the connection
                        // returns code 033.
                        if (archiveResult.ReturnResult == AgentServiceReturnResult.Ok)
                        {
                            List<ArchivedJob> archivedJobs; bool morePagesAvailable;
                            // An empty cache takes the next page of the query; a non-empty cache
                            // asks for entries newer than those already seen. Both calls request
                            // at most 50 entries.
                            if (!Session.Instance.ArchiveList.Any())
                            {
                                archiveResult = serviceProxy.GetNextJobHistoryEntries(Session.Instance.SessionToken,
                                                                                     Session.Instance.ArchivedJobsQueryToken,
                                                                                     out archivedJobs,
                                                                                     out morePagesAvailable,
                                                                                     50);
                            }
                            else
                            {
                                archiveResult = serviceProxy.GetNewJobHistoryEntries(Session.Instance.SessionToken,
                                                                                    Session.Instance.ArchivedJobsQueryToken,
                                                                                    out archivedJobs,
                                                                                    out morePagesAvailable,
                                                                                    50);
                            }

                            if (archivedJobs != null)
                            {
                                // In-progress jobs are dropped so that only finished jobs enter
                                // the cache.
                                List<ArchivedJob> filteredJobs = archivedJobs.Where(x => x.OperationResult.JobResult != BaseResult.InProgress).ToList();
                                archivedJobs = filteredJobs;

                                // The shared session list is locked while it is changed, because
                                // other calls that lock the same list read and modify it.
                                lock (Session.Instance.ArchiveList)
                                {
                                    // With refresh, each incoming job replaces any cached job
                                    // whose ID matches it ignoring case. Without refresh, only
                                    // jobs whose IDs are not already cached are added. For a cache
                                    // of A and B and an incoming B and C, refresh gives A, new B,
                                    // C, and the other path keeps the old B and adds C.
                                    if (refresh)
                                    {
                                        foreach (ArchivedJob archJob in archivedJobs)
                                        {
                                            var jobId = archJob.ID;
                                            // The IDs are collected into a list before removal, so
                                            // RemoveAll takes out every cached entry that matched
                                            // case-insensitively.
                                            var duplicateJob = Session.Instance.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));

                                            var duplicateJobIds =
                                                duplicateJob.Select(duplicateJob1 => duplicateJob1.ID).ToList();

                                            //check if that specific iteration is contained in the list...

                                            Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));


                                            Session.Instance.ArchiveList.Add(archJob);
                                        }
                                    }
                                    else
                                    {
                                        // This check uses ordinal string inequality, so an ID that
                                        // differs from a cached one only in letter case counts as
                                        // new and is added.
                                        foreach (var archivedJob in archivedJobs.Where(archivedJob => Session.Instance.ArchiveList.All(x => x.ID != archivedJob.ID)))
                                        {
                                            Session.Instance.ArchiveList.Add(archivedJob);
                                        }
                                    }
                                }
                            }


                            // The list is locked again so the ordered snapshot is taken while no
                            // other call is changing it.
                            lock (Session.Instance.ArchiveList)
                            {

                                // The response always contains the whole cache sorted by
                                // OperationTime, not just the page fetched by this call.
                                jobList.AddRange(Session.Instance.ArchiveList
                                                 .OrderBy(s => s.OperationTime).Select(x => JobMapper.MapArchived(x, logProvider)));
                            }
                        }
                    });


                // If the fetch call failed but still returned entries, they were already merged,
                // so this failure response carries the full list.
                if (archiveResult.ReturnResult != AgentServiceReturnResult.Ok)
                {
                    // Failures here use Warning severity and carry the serialized job list, so the
                    // UI can still show cached jobs alongside the alert.
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_033",
                                    archiveResult.ReturnResult,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Warning,
                                    new DataJsonSerializer().Serialize(jobList),
                                    logProvider,
                                    MethodBase.GetCurrentMethod().Name,
                                    archiveResult);
                }


                // This method serializes with the project's DataJsonSerializer, whereas the chart
                // and active-job methods use JsonConvert.
                return ResponseMapper.MapSuccess(new DataJsonSerializer().Serialize(jobList));


            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                // Code 034 carries jobList as it stood when the exception was thrown, which is
                // either empty or the complete snapshot.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_034",
                                                   AgentServiceReturnResult.Exception,
                                                   ErrorDisplayType.PageAlert,
                                                   ErrorMessageSeverity.Error,
                                                   new DataJsonSerializer().Serialize(jobList));
            }


        }

        /// <summary>
        /// Fetches up to 50 job history sets in a single call with no query token. It merges them
        /// into the same session cache and returns the whole cache sorted by operation time.
        /// </summary>
        public SimpleResponse GetCompletedJobSets(bool refresh)
        {
            if (refresh)
            {
                // Only the shared ArchivedJobsQueryToken is reset here; this method never reads
                // it, but GetCompletedJobs begins a fresh query on its next call.
                Session.Instance.ArchivedJobsQueryToken = null;
            }

            AgentServiceReturn archiveResult = null;
            List<JobBrief> jobList = new List<JobBrief>();
            try
            {

                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails,
                    (IAgentService serviceProxy) =>
                        {
                            List<ArchivedJob> archivedJobs;
                            // One call fetches the sets; there is no begin or validation step as
                            // in GetCompletedJobs.
                            archiveResult = serviceProxy.GetJobHistorySets(Session.Instance.SessionToken,
                                out archivedJobs,
                                50);

                            // The merge rules match GetCompletedJobs. In-progress jobs are
                            // dropped, refresh replaces matches ignoring case, and otherwise only
                            // jobs with unseen IDs are added.
                            if (archivedJobs != null)
                            {
                                List<ArchivedJob> filteredJobs = archivedJobs.Where(x => x.OperationResult.JobResult != BaseResult.InProgress).ToList();
                                archivedJobs = filteredJobs;

                                lock (Session.Instance.ArchiveList)
                                {
                                    if (refresh)
                                    {
                                        foreach (ArchivedJob archJob in archivedJobs)
                                        {
                                            var jobId = archJob.ID;
                                            var duplicateJob = Session.Instance.ArchiveList.Where(x => x.ID.Equals(jobId, StringComparison.OrdinalIgnoreCase));

                                            var duplicateJobIds =
                                                duplicateJob.Select(duplicateJob1 => duplicateJob1.ID).ToList();

                                            //check if that specific iteration is contained in the list...

                                            Session.Instance.ArchiveList.RemoveAll(x => duplicateJobIds.Contains(x.ID));


                                            Session.Instance.ArchiveList.Add(archJob);
                                        }
                                    }
                                    else
                                    {
                                        foreach (var archivedJob in archivedJobs.Where(archivedJob => Session.Instance.ArchiveList.All(x => x.ID != archivedJob.ID)))
                                        {
                                            Session.Instance.ArchiveList.Add(archivedJob);
                                        }
                                    }
                                }
                            }

                            // Unlike GetCompletedJobs, the snapshot is built even when
                            // archiveResult is not Ok, so a failure response still carries the
                            // cached list.
                            lock (Session.Instance.ArchiveList)
                            {

                                jobList.AddRange(Session.Instance.ArchiveList
                                                 .OrderBy(s => s.OperationTime).Select(x => JobMapper.MapArchived(x, logProvider)));
                            }
                        });


                // A non-Ok result returns the same code 033 and warning severity as
                // GetCompletedJobs, together with the job list.
                if (archiveResult.ReturnResult != AgentServiceReturnResult.Ok)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_033",
                                    archiveResult.ReturnResult,
                                    ErrorDisplayType.PageAlert,
                                    ErrorMessageSeverity.Warning,
                                    new DataJsonSerializer().Serialize(jobList),
                                    logProvider,
                                    MethodBase.GetCurrentMethod().Name,
                                    archiveResult);
                }

                return ResponseMapper.MapSuccess(new DataJsonSerializer().Serialize(jobList));


            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                // Exceptions share code 034 with GetCompletedJobs and attach whatever jobList
                // holds at that point.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_034",
                                                   AgentServiceReturnResult.Exception,
                                                   ErrorDisplayType.PageAlert,
                                                   ErrorMessageSeverity.Error,
                                                   new DataJsonSerializer().Serialize(jobList));
            }


        }

        /// <summary>
        /// Responds with a success that carries the given jobId, without contacting the agent; the
        /// catch maps failures to code 035 with the jobId attached.
        /// </summary>
        public SimpleResponse PauseJob(string jobId, string groupId)
        {
            try
            {
                return ResponseMapper.MapSuccess(jobId);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_035",
                                                   AgentServiceReturnResult.Exception,
                                                   ErrorDisplayType.PageAlert,
                                                   ErrorMessageSeverity.Error, jobId);
            }
        }

        /// <summary>
        /// Mirrors PauseJob: it echoes jobId in a success response without an agent call, and its
        /// catch returns code 036.
        /// </summary>
        public SimpleResponse ResumeJob(string jobId, string groupId)
        {
            try
            {
                return ResponseMapper.MapSuccess(jobId);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_036",
                                                   AgentServiceReturnResult.Exception,
                                                   ErrorDisplayType.PageAlert,
                                                   ErrorMessageSeverity.Error,
                                                   jobId);
            }
        }
        #endregion
        #endregion
    }
}
