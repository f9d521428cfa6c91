/*
 * Sends Office Teamwork alert briefs and restore results to a cloud service through the base
 * client taken from RoeClient, and turns each response or caught exception into a
 * CloudReturnResult. Alerts are rejected locally with BadRequest if any brief is a restore
 * operation; otherwise the whole list goes out in one request. Restore results are split by the
 * type of their destination payload into an export list and a team list. Each list is posted to
 * its own call identifier, and one combined result comes back. The async methods run the
 * synchronous ones as tasks, so they share the same checks, logging and error mapping.
 */
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Office.Roe;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Alert;
using WelleRix.Contracts.Dto.Office.Operation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Office.Api
{
    /// <summary>
    /// Class that represents the operations related to Office Teamwork
    /// </summary>
    internal class Teamwork : ITeamwork
    {
        private readonly ILogProvider logProvider;
        private readonly RoeClient roeClient;

        internal Teamwork(ILogProvider logProvider, RoeClient roeClient)
        {
            // Null dependencies fail here at construction, so the methods below use both fields
            // without checking them.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// Method that allows you to raise an alert to Lannoto Cloud regarding a Office Team backup
        /// </summary>
        public CloudReturnResult RaiseTeamworkAlert(List<TeamworkResultAlertBrief> teamworkResultAlertBrief)
        {
            try
            {
                // One Restore brief rejects the whole list with a Warning-severity BadRequest and
                // nothing is sent; an empty list passes this check and is posted as it is.
                if (teamworkResultAlertBrief.Any(a => a.OperationType == TeamworkOperationType.Restore))
                {
                    logProvider.Trace(
                        logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        "RaiseTeamworkAlertAsync has non backup operations");
                    return new CloudReturnResult(
                        HttpStatusCode.BadRequest,
                        Outcome.Failed,
                        new ErrorDetails("Invalid_Operation", "Has Restore Operations", ErrorSeverity.Warning));
                }
                logProvider.Trace(
                        logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Processing RaiseMailboxAlert request");

                // Every brief in the list is sent in a single request under the RaiseTeamworkAlert
                // call identifier.
                return
                    roeClient
                    .GetBaseRoeClient()
                    .ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.RaiseTeamworkAlert, teamworkResultAlertBrief)
                    .ToCloudReturnResult();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and returned as a result, so callers get a
                // CloudReturnResult instead; this includes the ArgumentNullException that Any
                // throws for a null list.
                logProvider.Trace(
                    ex,
                    logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name)
                    );
                return ex.ToCloudReturnResult();
            }

        }

        /// <summary>
        /// Ascyc method that allows you to raise an alert to Lannoto Cloud regarding a Office Team backup
        /// </summary>
        public async Task<CloudReturnResult> RaiseTeamworkAlertAsync(List<TeamworkResultAlertBrief> teamworkResultAlertBrief)
            => await new TaskFactory<CloudReturnResult>().StartNew(() => RaiseTeamworkAlert(teamworkResultAlertBrief));

        /// <summary>
        /// Method that allows you to report a teamwork restore result to Lannoto Cloud
        /// </summary>
        public CloudReturnResult ReportTeamworkRestoreResult(List<TeamworkRestoreResult> teamworkRestoreResults)
        {
            try
            {
                // An empty list returns OK at once, with no logging and no request.
                if (!teamworkRestoreResults.Any())
                {
                    return new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
                }
                logProvider.Trace(
                        logProvider.GetTypeMethodLabel(this.GetType().ToString(), MethodBase.GetCurrentMethod().Name),
                        $"Processing ReportTeamworkRestoreResult request");

                // Both lists are filled in input order, so each request keeps the caller's order
                // within its destination type.
                var RstsToExport = new List<TeamworkRestoreResult>();
                var RstsToTeamwork = new List<TeamworkRestoreResult>();

                // A payload that is null or is neither destination type is added to no list, so
                // that result is never sent.
                foreach (var RstResult in teamworkRestoreResults)
                {

                    if (RstResult.TeamworkRestoreDestinationPayload is ToHtmlTeamworkRestoreDestination)
                    {
                        RstsToExport.Add(RstResult);
                    }

                    if (RstResult.TeamworkRestoreDestinationPayload is ToTeamworkRestoreDestination)
                    {
                        RstsToTeamwork.Add(RstResult);
                    }
                }


                // Export results are sent first and their result is kept, so the teamwork results
                // below are still sent.
                CloudReturnResult exportResult = null;
                if (RstsToExport.Any())
                {
                    exportResult =
                        roeClient
                        .GetBaseRoeClient()
                        .ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportTeamworkRestoreToZipResult, RstsToExport)
                        .ToCloudReturnResult();

                }

                if (RstsToTeamwork.Any())
                {
                    // Worked cases: export Successful and teamwork Failed returns the teamwork
                    // result; both Successful returns the export result; with no export list the
                    // teamwork result is returned whatever its outcome.
                    CloudReturnResult teamworkResult =
                        roeClient
                        .GetBaseRoeClient()
                        .ProcessRequest(HttpMethodType.Post, OfficeApiCallIdentifier.ReportTeamworkRestoreToTeamResult, RstsToTeamwork)
                        .ToCloudReturnResult();
                    // When both were sent, a failed teamwork send is returned over the export result.
                    if (exportResult == null || teamworkResult.Outcome != Outcome.Successful)
                    {
                        return teamworkResult;
                    }
                }

                // OK is returned only when no result had a recognised destination type.
                return exportResult ?? new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);
            }
            catch (Exception ex)
            {
                // If the teamwork post throws after the export post went through, the export has
                // still been sent, but only the exception's result is returned.
                logProvider.Trace(
                    ex,
                    logProvider.GetTypeMethodLabel(
                        this.GetType().ToString(),
                        MethodBase.GetCurrentMethod().Name)
                    );
                return ex.ToCloudReturnResult();
            }
        }

        /// <summary>
        /// Runs the synchronous method on a new task and awaits it; exceptions are caught inside
        /// that method, so the task normally ends with a CloudReturnResult rather than a fault.
        /// </summary>
        public async Task<CloudReturnResult> ReportTeamworkRestoreResultAsync(List<TeamworkRestoreResult> teamworkRestoreResult)
            => await new TaskFactory<CloudReturnResult>().StartNew(() => ReportTeamworkRestoreResult(teamworkRestoreResult));
    }
}
