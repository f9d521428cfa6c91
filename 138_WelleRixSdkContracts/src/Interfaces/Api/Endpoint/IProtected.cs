/*
 * Records the last infrastructure update, flagging failure when asked; both forms return no
 * result.
 */
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Endpoint
{
    public interface IProtected
    {
        void UpdateLastInfrastructureUpdate(bool infrastructureFailure = false);

        Task UpdateLastInfrastructureUpdateAsync(bool infrastructureFailure = false);
    }
}
