/*
 * Authentication contract taking a CredentialsBrief, in blocking and Task-returning forms, each
 * yielding a non-generic CloudReturnResult with no data payload.
 */
using System.Threading.Tasks;

using WelleRix.Contracts.Dto.AuthenticationApi;

using WelleRix.Sdk.Contracts.Data.Results;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.Authentication
{
    public interface IAuthentication
    {
        CloudReturnResult Authenticate(CredentialsBrief credentialsBrief);

        Task<CloudReturnResult> AuthenticateAsync(CredentialsBrief credentialsBrief);
    }
}
