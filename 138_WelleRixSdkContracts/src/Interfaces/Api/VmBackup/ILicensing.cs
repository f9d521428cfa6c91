/*
 * Declares fetching a SplaKeyResponse license key, blocking or async. Neither form takes an
 * argument, so the caller passes nothing that identifies the requester.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi.Billing;
using System.Threading.Tasks;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface ILicensing
    {
        CloudReturnResult<SplaKeyResponse> GetSubscriptionBasedLicenseKey();

        Task<CloudReturnResult<SplaKeyResponse>> GetSubscriptionBasedLicenseKeyAsync();
    }
}
