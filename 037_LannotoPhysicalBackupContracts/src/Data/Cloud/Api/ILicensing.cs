/*
 * Fetches the latest subscription-based license key as a PhysicalServerLicenseBrief.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api
{
    public interface ILicensing
    {
        PhysicalServerLicenseBrief RetrieveLatestSubscriptionBasedLicenseKey();
    }
}
