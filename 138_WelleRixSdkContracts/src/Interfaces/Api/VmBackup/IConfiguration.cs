/*
 * Declares fetching configuration templates as a ConfigDownloadResponse, blocking or async. Both
 * forms default force to false, so callers who omit it get the same value.
 */
using System.Threading.Tasks;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.AgentApi.Config;

namespace WelleRix.Sdk.Contracts.Interfaces.Api.VmBackup
{
    public interface IConfiguration
    {
        CloudReturnResult<ConfigDownloadResponse> GetConfigurationTemplates(bool force = false);
        Task<CloudReturnResult<ConfigDownloadResponse>> GetConfigurationTemplatesAsync(bool force = false);
    }
}
