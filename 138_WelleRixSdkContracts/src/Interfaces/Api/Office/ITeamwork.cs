namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Alert;
    using WelleRix.Contracts.Dto.Office.Operation;
    using Data.Results;

    /// <summary>
    /// Office engine api teamwork SDK common interface
    /// </summary>
    public interface ITeamwork
    {
        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="teamworkResultAlertBrief">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult RaiseTeamworkAlert(List<TeamworkResultAlertBrief> teamworkResultAlertBrief);

        /// <summary>
        /// Sends an async raise alert request
        /// </summary>
        /// <param name="teamworkResultAlertBrief">The alerts</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> RaiseTeamworkAlertAsync(List<TeamworkResultAlertBrief> teamworkResultAlertBrief);

        /// <summary>
        /// Sends an async reporting a teamwork restore result request
        /// </summary>
        /// <param name="teamworkRestoreResult">The restore result</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportTeamworkRestoreResult(List<TeamworkRestoreResult> teamworkRestoreResult);

        /// <summary>
        /// Sends an async report teamwork restore result request
        /// </summary>
        /// <param name="teamworkRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportTeamworkRestoreResultAsync(List<TeamworkRestoreResult> teamworkRestoreResult);
    }
}
