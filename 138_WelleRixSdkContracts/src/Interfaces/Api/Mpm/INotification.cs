/*
 * Mpm notification contract reporting discovery results, job notifications and performed actions
 * updates, all returning plain CloudReturnResult values.
 */
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.Mpm;
using WelleRix.Contracts.Dto.Mpm.Violations;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Mpm
{
    public interface INotification
    {
        CloudReturnResult ReportDiscoveryResult(DiscoveryResult discoveryResult);

        Task<CloudReturnResult> ReportDiscoveryResultAsync(DiscoveryResult discoveryResult);

        CloudReturnResult ReportJobNotification(NotificationBrief jobNotification);

        Task<CloudReturnResult> ReportJobNotificationAsync(NotificationBrief jobNotification);

        /// <summary>
        /// Unlike the other two reports, this one is declared only in blocking form, with no
        /// Task-returning twin.
        /// </summary>
        CloudReturnResult PerformedActionsUpdate(PerformedActionsUpdate performedActionsUpdate);
    }
}
