/*
 * Serves job history for reporting. One action returns a history page driven by a client filter;
 * the other summarizes the latest and the last successful backup and offsite copy runs, with their
 * next scheduled times. Both actions read the backup settings to build a server:port offsite
 * address, which ReportingMapper attaches to entries. Both log exceptions and answer 500.
 */
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;
using System;
using System.Linq;
using System.Web.Http;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/reporting")]
    public class ReportingController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;
        public ReportingController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [JsonWebToken]
        [Route("history")]
        [HttpPost]
        public IHttpActionResult GetHistory(Data.Api.Reporting.ReportFilterBrief reportFilter)
        {
            try
            {
                // The selected job types are OR-combined into one flag value, starting from None.
                // For example, a filter of Backup and OffsiteCopy becomes Backup | OffsiteCopy,
                // which is the value the general history query receives.
                var jobOperationFilters = JobOperationTypes.None;

                foreach(var jobOperation in reportFilter.JobOperationTypes)
                {
                    jobOperationFilters |= jobOperation;
                }

                Contracts.Data.OperationHistoryPaged history;

                // When unavailable entries are hidden and exactly one type is requested, and that
                // type is Backup or OffsiteCopy, the retained versions for that type are fetched
                // instead of the full history. Any other filter, including several types or
                // ShowUnavailable set, goes to GetHistory with the combined flags.
                if (!reportFilter.ShowUnavailable && reportFilter.JobOperationTypes?.Count == 1 && reportFilter.JobOperationTypes.Contains(JobOperationTypes.Backup))
                {
                    history = this.agentService.GetRetainedBackupVerisons(reportFilter.PageSize, reportFilter.PageIndex).Data;
                }
                else if (!reportFilter.ShowUnavailable && reportFilter.JobOperationTypes?.Count == 1 && reportFilter.JobOperationTypes.Contains(JobOperationTypes.OffsiteCopy))
                {
                    history = this.agentService.GetRetainedOffsiteVerisons(reportFilter.PageSize, reportFilter.PageIndex).Data;
                }
                else
                {
                    history = agentService.GetHistory(reportFilter.PageSize, reportFilter.PageIndex, jobOperationFilters).Data;
                }

                var backupSettings = this.agentService.GetBackupSettings().Data;

                // The address is the AOS server address and control port joined by a colon.
                string offsiteAddress = String.Format("{0}:{1}", backupSettings.AosSettings.AosLocationDetails.ServerAddress, backupSettings.AosSettings.AosLocationDetails.ControlPort);

                var opResult = ReportingMapper.ToOperationResultBrief(history.OperationHistoryList, offsiteAddress);

                bool hasMore = false;
                // More pages exist when the entries covered up to and including this page are
                // fewer than the total. With page size 10 and page index 1, 10 * 2 = 20 is less
                // than 25 total entries, so HasMore is true; with 20 total entries it is false.
                if (opResult != null && reportFilter.PageSize * (reportFilter.PageIndex + 1) < history.TotalEntries)
                {
                    hasMore = true;
                } 

                return Ok(new OperationHistoryBrief
                {
                    HasMore = hasMore,
                    History = opResult
                }); ;
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("latest/backup-offsite")]
        [HttpGet]
        public IHttpActionResult GetLatestHistory()
        {
            try
            {
                // Page size 1 at index 0 fetches only the most recent entry of each type.
                var latestbackupHistory = agentService.GetHistory(1, 0, JobOperationTypes.Backup).Data;

                var latestOffsiteBackupHistory = agentService.GetHistory(1, 0, JobOperationTypes.OffsiteCopy).Data;

                var nextBackup = agentService.GetNextBackupTime().Data;
                var nextOffsiteCopy = agentService.GetNextOffsiteCopyTime().Data;

                var backupHistory =
                    ReportingMapper.ToOperationResultBrief(latestbackupHistory.OperationHistoryList.FirstOrDefault(), "");

                // An empty brief replaces a missing result so that the next scheduled time can
                // still be set on it.
                if (backupHistory == null)
                    backupHistory = new OperationResultBrief();

                var offsiteHistory =
                    ReportingMapper.ToOperationResultBrief(latestOffsiteBackupHistory.OperationHistoryList.FirstOrDefault(), "");

                if (offsiteHistory == null)
                    offsiteHistory = new OperationResultBrief();

                backupHistory.NextBackupTimeStamp = nextBackup;
                offsiteHistory.NextBackupTimeStamp = nextOffsiteCopy;

                var lastSuccessfulBackup =
                    ReportingMapper.ToOperationResultBrief(this.agentService.GetLastSuccessfulBackup().Data, "");

                var backupSettings = this.agentService.GetBackupSettings().Data;

                string offsiteAddress = String.Format("{0}:{1}", backupSettings.AosSettings.AosLocationDetails.ServerAddress, backupSettings.AosSettings.AosLocationDetails.ControlPort);

                // Only the last successful offsite copy is given the offsite address; the other
                // entries are mapped with an empty address.
                var lastSuccessfulOffsiteBackup =
                    ReportingMapper.ToOperationResultBrief(this.agentService.GetLastSuccessfulOffsiteCopy().Data, offsiteAddress);

                var result = new OperationResultContainerBrief
                {
                    Backup = backupHistory,
                    OffsiteCopy = offsiteHistory,
                    LastSuccessfulBackup = lastSuccessfulBackup,
                    LastSuccessfulOffsiteCopy = lastSuccessfulOffsiteBackup
                };

                return Ok(result);
            }
            catch(Exception e)
            {
                this.logger.Error(e.ToString());
                return this.InternalServerError();
            }
        }
    }
}
