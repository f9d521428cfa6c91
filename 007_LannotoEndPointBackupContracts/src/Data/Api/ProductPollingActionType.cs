/*
 * Polling action kinds numbered from one, so the default zero matches no member.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api
{
    public enum ProductPollingActionType
    {
        FirstInstall = 1,
        FirstActivation = 2,
        Poll = 3
    }
}
