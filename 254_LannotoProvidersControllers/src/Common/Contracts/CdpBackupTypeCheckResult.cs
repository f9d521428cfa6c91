/*
 * Four outcomes: a milestone or interim backup, each either required or pending a Guid check.
 */
namespace Lannoto.Providers.Controllers.Common.Contracts
{
    public enum CdpBackupTypeCheckResult
    {
        MilestoneRequired,
        MilestonePendingGuidCheck,
        InterimPendingGuidCheck,
        InterimRequired
    }
}
