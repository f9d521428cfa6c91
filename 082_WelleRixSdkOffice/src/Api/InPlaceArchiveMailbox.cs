/*
 * Reports the outcomes of archive and mailbox restore operations to a remote service through the
 * RoeClient's base client. The synchronous method splits the incoming results by the type of their
 * destination payload. It posts file-destination results to the zip-result call and mailbox- or
 * archive-destination results to the in-place result call, each only when its group is non-empty.
 * The responses are folded into one CloudReturnResult, and any exception is logged and mapped to a
 * result instead of propagating. The async variant runs the same method on a started task.
 */
namespace WelleRix.Sdk.Office.Api
{
    using WelleRix.Sdk.Contracts.Data.Results;
    using WelleRix.Sdk.Contracts.Interfaces.Api.Office;
    using WelleRix.Sdk.Contracts.Interfaces.Logging;
    using WelleRix.Sdk.Contracts.Interfaces.Roe;
    using WelleRix.Sdk.Mappers;
    using WelleRix.Contracts.Dto.Enums.Common;
    using Office.Roe;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Operation;

    internal class InPlaceArchiveMailbox: IInPlaceArchiveMailbox
    {
        /// <summary>
        /// _logProvider
        /// </summary>
        private readonly ILogProvider _logProvider;

        /// <summary>
        /// IRoeClient
        /// </summary>
        private readonly RoeClient _roeClient;

        /// <summary>
        /// Both dependencies are required; a null argument throws ArgumentNullException here, so
        /// the methods below never check them again.
        /// </summary>
        public InPlaceArchiveMailbox(ILogProvider logProvider, RoeClient roeClient)
        {
            this._logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this._roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// ReportInPlaceArchiveMailboxRestoreResult
        /// </summary>
        /// <param name="inPlaceArchiveMailboxRestoreResult">inPlaceArchiveMailboxRestoreResult</param>
        /// <returns>CloudReturnResult</returns>

        public CloudReturnResult ReportInPlaceArchiveMailboxRestoreResult(List<ArchiveRestoreResult> inPlaceArchiveMailboxRestoreResult)
        {
            try
            {
                // An empty list returns OK/Successful without logging or any HTTP call. A null
                // list throws inside Any(), which the catch below turns into an exception result.
                if (!inPlaceArchiveMailboxRestoreResult.Any())
                {
                    return new CloudReturnResult(System.Net.HttpStatusCode.OK, Contracts.Enums.Results.Outcome.Successful);
                }
                this._logProvider.Trace(this._logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing ReportMailboxRestoreResult request");
                var restoreToFile = new List<ArchiveRestoreResult>();
                var restoreInPlace = new List<ArchiveRestoreResult>();

                foreach (ArchiveRestoreResult restoreResult in inPlaceArchiveMailboxRestoreResult)
                {
                    // Items whose payload matches none of these types, including a null payload,
                    // fall through the switch and are not sent in either request.
                    switch (restoreResult.MailboxRestoreDestinationPayload)
                    {
                        // destination logic being the same for mailbox and archive
                        case ToArchiveRestoreDestination _:
                        case ToMailboxRestoreDestination _: restoreInPlace.Add(restoreResult);
                            break;
                        case ToFileRestoreDestination _:    restoreToFile.Add(restoreResult);
                            break;
                    }
                }

                Contracts.Data.Http.HttpResponse zipResponse = null;
                if (restoreToFile.Any())
                {
                    // The zip request is sent before the in-place one, so if this call throws, the
                    // in-place results are never posted and the exception result is returned.
                    zipResponse = this._roeClient.GetBaseRoeClient()
                                                 .ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, OfficeApiCallIdentifier.ReportInPlaceArchiveMailboxRestoreToZipResult, restoreToFile, new Dictionary<string, string>());
                }
                Contracts.Data.Http.HttpResponse restoreResultResponse = null;
                if (restoreInPlace.Any())
                {
                    // When only in-place results exist, zipResponse stays null and this response
                    // is mapped directly. For example, zip 200 with in-place 503 yields the 503
                    // result, while zip 200 with in-place 204 yields the zip result.
                    restoreResultResponse = this._roeClient.GetBaseRoeClient()
                                                .ProcessRequest(Contracts.Data.Http.HttpMethodType.Post, OfficeApiCallIdentifier.ReportInPlaceArchiveMailboxRestoreResult, restoreInPlace, new Dictionary<string, string>());
                }

                // When both kinds were sent, the zip response is returned unless the in-place send
                // returned a non-success status, in which case that response is returned.
                return zipResponse != null && (restoreResultResponse == null || ((int)restoreResultResponse.StatusCode >= 200 && (int)restoreResultResponse.StatusCode < 300)) ? CloudReturnResultMapper.ToCloudReturnResult(zipResponse) : CloudReturnResultMapper.ToCloudReturnResult(restoreResultResponse);
            }
            catch (Exception ex)
            {
                // The exception is traced with the type and method label before being converted.
                // Callers get a failure result rather than a thrown exception.
                this._logProvider.Trace(ex, this._logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return CloudReturnResultMapper.ToCloudReturnResult(ex);
            }
        }

        /// <summary>
        /// ReportInPlaceArchiveMailboxRestoreResultAsync
        /// </summary>
        /// <param name="inPlaceArchiveMailboxRestoreResult">inPlaceArchiveMailboxRestoreResult</param>
        /// <returns>CloudReturnResult</returns>
        public Task<CloudReturnResult> ReportInPlaceArchiveMailboxRestoreResultAsync(List<ArchiveRestoreResult> inPlaceArchiveMailboxRestoreResult)
        {
            // The task is created cold and then started on the current task scheduler, so the
            // synchronous work runs off the caller's thread. Because the wrapped method catches
            // its own exceptions, the task normally completes with a result rather than faulting.
            var task = new Task<CloudReturnResult>(() => this.ReportInPlaceArchiveMailboxRestoreResult(inPlaceArchiveMailboxRestoreResult));
            task.Start();
            return task;
        }
    }
}
