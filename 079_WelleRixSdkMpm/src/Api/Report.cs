/*
 * Reports the outcomes of MPM report jobs and detections to a remote service and returns each
 * reply as a CloudReturnResult. Each synchronous method traces the request and posts its payload
 * through the shared RoeClient, tagged with an MpmApiCallIdentifier for that report kind. It then
 * maps either the response or a caught exception into a CloudReturnResult, so failures come back
 * as values. Every Async method starts the matching synchronous method on a new task. The class
 * holds no state beyond its two injected dependencies, so the order of calls does not matter.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Http;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Interfaces.Api.Mpm;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Mappers;
using WelleRix.Sdk.Mpm.Roe;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Mpm;
using WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest;
using WelleRix.Contracts.Dto.Mpm.Violations;

namespace WelleRix.Sdk.Mpm.Api
{
    /// <summary>
    /// The class is public so callers outside the assembly can reach it through IReport. Its
    /// constructor is internal, so only code in this assembly creates instances.
    /// </summary>
    public class Report : IReport
    {
        private readonly RoeClient roeClient;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// A null logProvider or roeClient throws ArgumentNullException. This keeps both readonly
        /// fields non-null for every later call.
        /// </summary>
        internal Report(ILogProvider logProvider, RoeClient roeClient)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.roeClient = roeClient ?? throw new ArgumentNullException(nameof(roeClient));
        }

        /// <summary>
        /// Posts the email report response under MpmApiCallIdentifier.ReportComplete. Unlike the
        /// methods below it, this one calls GetCurrentMethod separately for the entry trace and for
        /// the catch label.
        /// </summary>
        public CloudReturnResult ReportComplete(ReportEmailResponse reportEmailResponse)
        {
            try
            {
                this.logProvider.Trace(this.logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing Mpm report complete request");

                // GetBaseRoeClient is called on each request, so the request uses whatever base
                // client roeClient returns at that moment.
                var result = this.roeClient.GetBaseRoeClient()
                    .ProcessRequest(HttpMethodType.Post, MpmApiCallIdentifier.ReportComplete, reportEmailResponse);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));

                // The exception becomes a CloudReturnResult instead of propagating, so callers
                // must inspect the returned result to detect a failure.
                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// The lambda captures the argument and runs ReportComplete on a task from a new
        /// TaskFactory. Because ReportComplete catches its own exceptions, the task usually
        /// completes with a result instead of faulting.
        /// </summary>
        public Task<CloudReturnResult> ReportCompleteAsync(ReportEmailResponse reportEmailResponse)
            => new TaskFactory<CloudReturnResult>().StartNew(() => ReportComplete(reportEmailResponse));

        public CloudReturnResult DailySummaryReportComplete(DailySummaryReportDigest dailyDigestSummaryReport)
        {
            // methodName is declared outside the try so the catch block can reuse it without a
            // second reflection call. If something threw before it was assigned, the error trace
            // would carry an empty method name.
            var methodName = string.Empty;
            try
            {
                // GetCurrentMethod returns this synchronous method, so calls made through
                // DailySummaryReportCompleteAsync are traced under the same name.
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm daily summary report complete request");

                // The digest is posted unchanged under
                // MpmApiCallIdentifier.DailySummaryReportComplete. ProcessRequest's response then
                // goes straight to CloudReturnResultMapper.
                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.DailySummaryReportComplete, dailyDigestSummaryReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                // This reuses the methodName set in the try, so the error trace and the entry
                // trace share one label.
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Runs the synchronous method on a new task, so it has the same logging and error mapping
        /// as the synchronous call.
        /// </summary>
        public Task<CloudReturnResult> DailySummaryReportCompleteAsync(DailySummaryReportDigest dailyDigestSummaryReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => DailySummaryReportComplete(dailyDigestSummaryReport));


        /// <summary>
        /// Has the same shape as DailySummaryReportComplete. Only the payload type, the identifier
        /// DetectedViolationsReportComplete and the trace text differ.
        /// </summary>
        public CloudReturnResult DetectedViolationsReportComplete(ViolationDetectionReport detectedViolationsReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm Detected violations report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.DetectedViolationsReportComplete, detectedViolationsReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> DetectedViolationsReportCompleteAsync(ViolationDetectionReport detectedViolationsReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => DetectedViolationsReportComplete(detectedViolationsReport));

        /// <summary>
        /// Posts the full audit report under MpmApiCallIdentifier.FullAuditRequired. The method
        /// name and the identifier differ, so search by the identifier when matching outgoing
        /// requests to this method.
        /// </summary>
        public CloudReturnResult AuditRequiredReport(FullAuditRequiredReport auditRequiredReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm full audit required report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                                    MpmApiCallIdentifier.FullAuditRequired, auditRequiredReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> AuditRequiredReportAsync(FullAuditRequiredReport auditRequiredReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => AuditRequiredReport(auditRequiredReport));

        /// <summary>
        /// StateChangesReport and AdminStateChangesReport accept the same
        /// StateChangeToNonCompliantReport type. Only the identifier differs:
        /// CISOStateChangedToNonCompliantReport here and AdminStateChangedToNonCompliantReport
        /// below.
        /// </summary>
        public CloudReturnResult StateChangesReport(StateChangeToNonCompliantReport stateChangesReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm notify CISO state changes report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.CISOStateChangedToNonCompliantReport, stateChangesReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> StateChangesReportAsync(StateChangeToNonCompliantReport stateChangesReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => StateChangesReport(stateChangesReport));

        /// <summary>
        /// Sending one state-change report under both identifiers takes two calls, this one and
        /// StateChangesReport. Each call makes its own request and returns its own
        /// CloudReturnResult.
        /// </summary>
        public CloudReturnResult AdminStateChangesReport(StateChangeToNonCompliantReport stateChangesReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm notify Admin state changes report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.AdminStateChangedToNonCompliantReport, stateChangesReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> AdminStateChangesReportAsync(StateChangeToNonCompliantReport stateChangesReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => AdminStateChangesReport(stateChangesReport));

        /// <summary>
        /// Although the parameter is named stateChangesReport, it is a SiteNonCompliantReport. It
        /// is posted under MpmApiCallIdentifier.SiteOwnerStateChangedToNonCompliantReport.
        /// </summary>
        public CloudReturnResult NotifySiteOwnersNonCompliantReport(SiteNonCompliantReport stateChangesReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm notify Site Owner state changes report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.SiteOwnerStateChangedToNonCompliantReport, stateChangesReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> NotifySiteOwnersNonCompliantReportAsync(SiteNonCompliantReport stateChangesReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => NotifySiteOwnersNonCompliantReport(stateChangesReport));

        /// <summary>
        /// Posts the detection payload under MpmApiCallIdentifier.UserAddedDetection. Like the
        /// other methods, it maps both success and failure into the returned CloudReturnResult.
        /// </summary>
        public CloudReturnResult UserAddedDetection(UserAddedDetection userAdded)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm user added detection complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.UserAddedDetection, userAdded);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> UserAddedDetectionAsync(UserAddedDetection userAdded)
            => new TaskFactory<CloudReturnResult>().StartNew(() => UserAddedDetection(userAdded));


        /// <summary>
        /// Posts the report of sites without a default policy under
        /// MpmApiCallIdentifier.DetectNoDefaultPolicySites. The method label built from methodName
        /// identifies this call in the trace output.
        /// </summary>
        public CloudReturnResult DetectNoDefaultPolicySites(NoDefaultPolicySitesReport noDefaultPolicySites)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm user added detection complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.DetectNoDefaultPolicySites, noDefaultPolicySites);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> DetectNoDefaultPolicySitesAsync(NoDefaultPolicySitesReport noDefaultPolicySites)
            => new TaskFactory<CloudReturnResult>().StartNew(() => DetectNoDefaultPolicySites(noDefaultPolicySites));

        /// <summary>
        /// Posts the report under MpmApiCallIdentifier.NewViolationsDetectedReport, then returns
        /// the mapped response or the mapped exception.
        /// </summary>
        public CloudReturnResult NewViolationsDetectedReportComplete(NewViolationsDetectedReport newViolationsDetectedReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm new violations detected report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.NewViolationsDetectedReport, newViolationsDetectedReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> NewViolationsDetectedReportCompleteAsync(NewViolationsDetectedReport newViolationsDetectedReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => NewViolationsDetectedReportComplete(newViolationsDetectedReport));

        /// <summary>
        /// Posts the sharing activity report under
        /// MpmApiCallIdentifier.SharingActivityDetectedReport and follows the same trace, post and
        /// map sequence.
        /// </summary>
        public CloudReturnResult SharingActivityDetectedReportComplete(SharingActivityDetectedReport sharingActivityDetectedReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm sharing activity detected report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.SharingActivityDetectedReport, sharingActivityDetectedReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        public Task<CloudReturnResult> SharingActivityDetectedReportCompleteAsync(SharingActivityDetectedReport sharingActivityDetectedReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => SharingActivityDetectedReportComplete(sharingActivityDetectedReport));

        /// <summary>
        /// Posts the automatic fix report under MpmApiCallIdentifier.AutomaticFixReport. The label
        /// built from methodName identifies this call in the logs.
        /// </summary>
        public CloudReturnResult AutomaticFixDetectedReportComplete(AutomaticFixReport automaticFixReport)
        {
            var methodName = string.Empty;
            try
            {
                methodName = MethodBase.GetCurrentMethod().Name;
                this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName),
                    "Processing Mpm new violations detected report complete request");

                var result = this.roeClient.GetBaseRoeClient().ProcessRequest(HttpMethodType.Post,
                    MpmApiCallIdentifier.AutomaticFixReport, automaticFixReport);

                return CloudReturnResultMapper.ToCloudReturnResult(result);
            }
            catch (Exception e)
            {
                this.logProvider.Trace(e, logProvider.GetTypeMethodLabel(GetType().ToString(), methodName));

                return CloudReturnResultMapper.ToCloudReturnResult(e);
            }
        }

        /// <summary>
        /// Like every wrapper here, this one creates a new TaskFactory per call and takes no
        /// cancellation token, so a request cannot be cancelled once it has started.
        /// </summary>
        public Task<CloudReturnResult> AutomaticFixDetectedReportCompleteAsync(AutomaticFixReport automaticFixReport)
            => new TaskFactory<CloudReturnResult>().StartNew(() => AutomaticFixDetectedReportComplete(automaticFixReport));
    }
}
