/*
 * Mpm billing contract that reports an MpmUsageReport with a forced-update flag and returns a list
 * of strings as data, either blocking or Task-returning.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.Mpm.Billing;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Mpm
{
    public interface IBilling
    {
        CloudReturnResult<List<string>> ReportMpmUsage(MpmUsageReport mpmUsageReport, bool forcedUpdate);

        Task<CloudReturnResult<List<string>>> ReportMpmUsageAsync(MpmUsageReport mpmUsageReport, bool forcedUpdate);
    }
}
