/*
 * Polling action kinds numbered from 1, so a zero default matches no member.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api
{
    public enum ProductPollingActionType
    {
        FirstInstall = 1,
        FirstActivation,
        Poll
    }
}
