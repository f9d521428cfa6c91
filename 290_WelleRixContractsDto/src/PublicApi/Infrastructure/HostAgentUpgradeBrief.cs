/*
 * Upgrade status of a host agent: a status enum, a label, a numeric cancel reason and an error
 * notification. None of these carries a serialization attribute.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    public class HostAgentUpgradeBrief
    {
        public WelleRix.Contracts.Dto.Enums.Common.HostAgentUpgradeStatus Status { get; set; }
        public string StatusLabel { get; set; }
        public int CancelledReason { get; set; }
        public PublicApi.Errors.ErrorNotificationBrief Error { get; set; }
    }
}
