/*
 * Declares an Entra contract with only Task-returning calls: one sends a list of alert briefs, the
 * other a single restore result, each yielding a CloudReturnResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.Office.Alert;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Office
{
    public interface IEntra
    {
        Task<CloudReturnResult> RaiseEntraAlertAsync(List<EntraResultAlertBrief> entraResultAlertBrief);
        Task<CloudReturnResult> ReportEntraRestoreResultAsync(EntraRestoreResult entraRestoreResult);
    }
}
