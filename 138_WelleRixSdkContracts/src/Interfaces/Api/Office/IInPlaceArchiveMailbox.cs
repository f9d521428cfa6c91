namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.Office.Operation;
    using Data.Results;

    /// <summary>
    /// Office engine api In-Place Archive Mailbox SDK common interface
    /// </summary>
    public interface IInPlaceArchiveMailbox
    {
        /// <summary>
        /// Sends an async in-place archive mailbox restore result request
        /// </summary>
        /// <param name="inPlaceArchiveMailboxRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        CloudReturnResult ReportInPlaceArchiveMailboxRestoreResult(List<ArchiveRestoreResult> inPlaceArchiveMailboxRestoreResult);

        /// <summary>
        /// Sends an async in-place archive mailbox restore result request
        /// </summary>
        /// <param name="inPlaceArchiveMailboxRestoreResult">The result</param>
        /// <returns>CloudReturnResult object</returns>
        Task<CloudReturnResult> ReportInPlaceArchiveMailboxRestoreResultAsync(List<ArchiveRestoreResult> inPlaceArchiveMailboxRestoreResult);
    }
}
