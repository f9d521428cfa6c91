/*
 * Baas reporting contract that sends storage usage in total and per VM, and free space alerts
 * built from AccountDiskReport lists; each comes as a blocking and a Task-returning call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.BaasApi;

using WelleRix.Sdk.Contracts.Data.Baas;
using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Baas
{
    public interface IReporting
    {
        CloudReturnResult SendStorageUsageReport(OffsiteLocationStorageInfo offsiteLocationStorageInfo);

        Task<CloudReturnResult> SendStorageUsageReportAsync(OffsiteLocationStorageInfo offsiteLocationStorageInfo);

        /// <summary>
        /// Takes a list, one VmOffsiteLocationStorageInfo per entry, where SendStorageUsageReport
        /// takes a single object.
        /// </summary>
        CloudReturnResult SendStorageUsageReportPerVm(List<VmOffsiteLocationStorageInfo> offsiteLocationStorageInfoPerVm);

        Task<CloudReturnResult> SendStorageUsageReportPerVmAsync(List<VmOffsiteLocationStorageInfo> offsiteLocationStorageInfoPerVm);

        CloudReturnResult SendFreeSpaceAlert(List<AccountDiskReport> alertBriefs);

        Task<CloudReturnResult> SendFreeSpaceAlertAsync(List<AccountDiskReport> alertBriefs);
    }
}
