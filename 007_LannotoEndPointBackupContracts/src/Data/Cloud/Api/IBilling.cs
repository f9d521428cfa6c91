/*
 * Billing contract with one call, which sends pending subscription usage entries.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Api
{
    public interface IBilling
    {
        void SendPendingSubscriptionUsageEntries();
    }
}
