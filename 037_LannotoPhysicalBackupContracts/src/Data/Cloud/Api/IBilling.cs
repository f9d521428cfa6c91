/*
 * A single operation that sends pending subscription usage entries and returns no result.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api
{
    public interface IBilling
    {
        void SendPendingSubscriptionUsageEntries();
    }
}
