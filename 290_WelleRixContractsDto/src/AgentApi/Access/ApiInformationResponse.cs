/*
 * Reports the minimum supported version as a plain string, without data-contract attributes.
 */
namespace WelleRix.Contracts.Dto.AgentApi.Access
{
    public class ApiInformationResponse
    {
        public string MinimumSupportedVersion { get; set; }

    }
}
