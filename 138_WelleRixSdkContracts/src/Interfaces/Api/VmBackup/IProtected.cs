/*
 * Declares marking the last infrastructure update, optionally flagged as a failure. These return
 * no result object.
 */
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IProtected
    {
        void UpdateLastInfrastructureUpdate(bool infrastructureFailure = false);

        Task UpdateLastInfrastructureUpdateAsync(bool infrastructureFailure = false);
    }
}
