namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using System.Threading.Tasks;
    using WelleRix.Contracts.Dto.PhysicalServerApi;
    using Data.Results;

    /// <summary>
    /// Physical Server API - Access SDK common interface
    /// </summary>
    public interface IAccess
    {
        /// <summary>
        /// Get MSP details async
        /// </summary>
        /// <param name="physicalServerAuthenticationDetails">The authentication details</param>
        /// <returns>MspDetails object</returns>
        CloudReturnResult<PhysicalServerMspDetails> GetMspDetails(PhysicalServerAuthenticationDetails physicalServerAuthenticationDetails);

        /// <summary>
        /// Get MSP details async
        /// </summary>
        /// <param name="physicalServerAuthenticationDetails">The authentication details</param>
        /// <returns>MspDetails object</returns>
        Task<CloudReturnResult<PhysicalServerMspDetails>> GetMspDetailsAsync(PhysicalServerAuthenticationDetails physicalServerAuthenticationDetails);

        /// <summary>
        /// Register the physical server with the cloud
        /// </summary>
        /// <param name="physicalServerInformation">Physical server information</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        CloudReturnResult<string> Register(PhysicalServerInformation physicalServerInformation);

        /// <summary>
        /// Register the physical server with the cloud
        /// </summary>
        /// <param name="physicalServerInformation">Physical server information</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        Task<CloudReturnResult<string>> RegisterAsync(PhysicalServerInformation physicalServerInformation);

        /// <summary>
        /// Set the public key used for validated download
        /// </summary>
        /// <param name="publicKey">Public key</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        CloudReturnResult SetPublicKey(string publicKey);

        /// <summary>
        /// Set the public key used for validated download
        /// </summary>
        /// <param name="publicKey">Public key</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        Task<CloudReturnResult> SetPublicKeyAsync(string publicKey);

        /// <summary>
        /// Set the time zone of the physical server
        /// </summary>
        /// <param name="physicalServerTimeZone">The timezone information string</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        CloudReturnResult SetTimeZone(PhysicalServerTimeZone physicalServerTimeZone);

        /// <summary>
        /// Set the time zone of the physical server
        /// </summary>
        /// <param name="physicalServerTimeZone">The timezone information string</param>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        Task<CloudReturnResult> SetTimeZoneAsync(PhysicalServerTimeZone physicalServerTimeZone);

        /// <summary>
        /// Unregister the physical server with the cloud
        /// </summary>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        CloudReturnResult Unregister();

        /// <summary>
        /// Unregister the physical server with the cloud
        /// </summary>
        /// <returns>CloudReturnResult indicating success or error with the description</returns>
        Task<CloudReturnResult> UnregisterAsync();
    }
}
