/*
 * Declares the contract for sending finished report payloads. Each report kind is a pair of
 * members: a blocking call and a Task-returning form that take the same DTO and yield a
 * CloudReturnResult. The Violations and DailySummaryReportDigest aliases point at namespaces, so a
 * type such as DailySummaryReportDigest.DailySummaryReportDigest is a class of the same name
 * inside that namespace. Nothing here fixes a call order or shared state; that is left to
 * implementers.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Api.Mpm
{
    using WelleRix.Contracts.Dto.Mpm;
    using Data.Results;
    using Violations = WelleRix.Contracts.Dto.Mpm.Violations;
    using DailySummaryReportDigest = WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest;

    /// <summary>
    /// Reports api SDK common interface
    /// </summary>
    public interface IReport
    {
        /// <summary>
        /// Sends an async report complete request
        /// </summary>
        /// <param name="reportEmailResponse">The report email response</param>
        CloudReturnResult ReportComplete(ReportEmailResponse reportEmailResponse);
        /// <summary>
        /// Awaitable form of ReportComplete; the result arrives through the Task rather than being
        /// returned directly.
        /// </summary>
        System.Threading.Tasks.Task<CloudReturnResult> ReportCompleteAsync(ReportEmailResponse reportEmailResponse);

        CloudReturnResult DailySummaryReportComplete(DailySummaryReportDigest.DailySummaryReportDigest dailyDigestSummaryReport);
        System.Threading.Tasks.Task<CloudReturnResult> DailySummaryReportCompleteAsync(DailySummaryReportDigest.DailySummaryReportDigest dailyDigestSummaryReport);

        CloudReturnResult DetectedViolationsReportComplete(Violations.ViolationDetectionReport detectedViolationsReport);
        System.Threading.Tasks.Task<CloudReturnResult> DetectedViolationsReportCompleteAsync(Violations.ViolationDetectionReport detectedViolationsReport);

        /// <summary>
        /// From here on the names drop the Complete suffix, but each member keeps the one-DTO-in,
        /// CloudReturnResult-out shape.
        /// </summary>
        CloudReturnResult AuditRequiredReport(Violations.FullAuditRequiredReport auditRequiredReport);
        System.Threading.Tasks.Task<CloudReturnResult> AuditRequiredReportAsync(Violations.FullAuditRequiredReport auditRequiredReport);

        CloudReturnResult StateChangesReport(Violations.StateChangeToNonCompliantReport stateChangesReport);
        System.Threading.Tasks.Task<CloudReturnResult> StateChangesReportAsync(Violations.StateChangeToNonCompliantReport stateChangesReport);

        /// <summary>
        /// Takes the same StateChangeToNonCompliantReport type as StateChangesReport, so the method
        /// picked, not the payload type, separates the admin path.
        /// </summary>
        CloudReturnResult AdminStateChangesReport(Violations.StateChangeToNonCompliantReport stateChangesReport);
        System.Threading.Tasks.Task<CloudReturnResult> AdminStateChangesReportAsync(Violations.StateChangeToNonCompliantReport stateChangesReport);

        /// <summary>
        /// The parameter is named stateChangesReport, but its type is SiteNonCompliantReport,
        /// distinct from the two members above.
        /// </summary>
        CloudReturnResult NotifySiteOwnersNonCompliantReport(Violations.SiteNonCompliantReport stateChangesReport);
        System.Threading.Tasks.Task<CloudReturnResult> NotifySiteOwnersNonCompliantReportAsync(Violations.SiteNonCompliantReport stateChangesReport);

        CloudReturnResult UserAddedDetection(Violations.UserAddedDetection userAdded);
        System.Threading.Tasks.Task<CloudReturnResult> UserAddedDetectionAsync(Violations.UserAddedDetection userAdded);

        CloudReturnResult DetectNoDefaultPolicySites(Violations.NoDefaultPolicySitesReport noDefaultPolicySites);
        System.Threading.Tasks.Task<CloudReturnResult> DetectNoDefaultPolicySitesAsync(Violations.NoDefaultPolicySitesReport noDefaultPolicySites);

        CloudReturnResult NewViolationsDetectedReportComplete(Violations.NewViolationsDetectedReport newViolationsDetectedReport);
        /// <summary>
        /// Declared only in blocking form; this interface has no Task-returning counterpart for the
        /// sharing activity report.
        /// </summary>
        CloudReturnResult SharingActivityDetectedReportComplete(Violations.SharingActivityDetectedReport sharingActivityDetectedReport);
        System.Threading.Tasks.Task<CloudReturnResult> NewViolationsDetectedReportCompleteAsync(Violations.NewViolationsDetectedReport newViolationsDetectedReport);


        CloudReturnResult AutomaticFixDetectedReportComplete(Violations.AutomaticFixReport automaticFixReport);
        System.Threading.Tasks.Task<CloudReturnResult> AutomaticFixDetectedReportCompleteAsync(Violations.AutomaticFixReport automaticFixReport);
    }
}
