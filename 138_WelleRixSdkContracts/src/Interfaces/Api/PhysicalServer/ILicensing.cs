namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using Data.Results;

    /// <summary>
    /// Physical Server API - License SDK common interface
    /// </summary>
    public interface ILicensing
    {
        /// <summary>
        /// Retrieve the latest subscription based license key async
        /// </summary>
        /// <returns>License object</returns>
        CloudReturnResult<PhysicalServerLicense> RetrieveLatestSubscriptionBasedLicenseKey();

        /// <summary>
        /// Retrieve the latest subscription based license key async
        /// </summary>
        /// <returns>License object</returns>
        Task<CloudReturnResult<PhysicalServerLicense>> RetrieveLatestSubscriptionBasedLicenseKeyAsync();
    }
}
