namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Alert;
    using WelleRix.Contracts.Dto.Office.Operation;
    using Data.Results;

    /// <summary>
    /// Office engine api planner SDK common interface
    /// </summary>
    public interface IPlanner
    {
        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="plannerResultAlertBriefs">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult RaisePlannerAlert(List<PlannerResultAlertBrief> plannerResultAlertBriefs);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="plannerResultAlertBriefs">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> RaisePlannerAlertAsync(List<PlannerResultAlertBrief> plannerResultAlertBriefs);

        /// <summary>
        /// Sends an async reporting planner result request
        /// </summary>
        /// <param name="plannerRestoreResults">The restore result</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportPlannerGroupRestoreResult(List<PlannerRestoreResult> plannerRestoreResults);

        /// <summary>
        /// Sends an async report planner restore result request
        /// </summary>
        /// <param name="plannerRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportPlannerGroupRestoreResultAsync(List<PlannerRestoreResult> plannerRestoreResult);
    }
}
