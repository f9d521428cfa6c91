/*
 * Licensing contract with one call returning the latest subscription-based license key.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud.Api
{
    public interface ILicensing
    {
        PhysicalServerLicenseBrief RetrieveLatestSubscriptionBasedLicenseKey();
    }
}
