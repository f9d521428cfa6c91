namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Operation;
    using Data.Results;

    /// <summary>
    /// Office engine api OneNote SDK common interface
    /// </summary>
    public interface IOneNote
    {
        /// <summary>
        /// Sends an async OneNote restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportOneNoteRestoreResult(List<SharePointObjectRestoreResult> restoreResults);

        /// <summary>
        /// Sends an async OneNote restore result request
        /// </summary>
        /// <param name="restoreResults">The results</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportOneNoteResultAsync(List<SharePointObjectRestoreResult> restoreResults);
    }
}
