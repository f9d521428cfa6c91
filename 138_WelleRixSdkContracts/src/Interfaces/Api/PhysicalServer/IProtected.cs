namespace WelleRix.Sdk.Contracts.Interfaces.Api.PhysicalServer
{
    using System.Threading.Tasks;

    /// <summary>
    /// Physical Server API - Protected SDK common interface
    /// </summary>
    public interface IProtected
    {
        /// <summary>
        /// Update the last activity time of the agent
        /// </summary>
        void UpdateLastInfrastructureUpdate(bool infrastructureFailure = false);

        /// <summary>
        /// Update the last activity time of the agent async
        /// </summary>
        Task UpdateLastInfrastructureUpdateAsync(bool infrastructureFailure = false);
    }
}
