/*
 * Converts an SDK agent-details result into the agent's brief. The brief is either a failure
 * carrying a reason derived from the HTTP status, or a copy of the returned identifiers.
 */
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class EndpointAgentDetailsBriefMapper
    {
        /// <summary>
        /// The result itself must not be null, since its Outcome is read first. Only
        /// Outcome.Failure takes the failure path; any other outcome goes on to the data checks.
        /// </summary>
        public static EndpointAgentDetailsBrief ToEndpointAgentDetailsBrief(
            this CloudReturnResult<EndpointAgentDetails> endpointAgentDetailsResult)
        {
            var endpointAgentDetailsBrief = new EndpointAgentDetailsBrief();

            if (endpointAgentDetailsResult.Outcome == Outcome.Failure)
            {
                // 406 NotAcceptable gives IncorrectPrivateKey and 410 Gone gives
                // InvalidCredentials; any other status, such as 500, gives Unknown. The returned
                // brief has only FailureReason set.
                switch (endpointAgentDetailsResult.HttpStatusCode)
                {
                    case System.Net.HttpStatusCode.NotAcceptable:
                        endpointAgentDetailsBrief.FailureReason = Contracts.Data.FailureReason.IncorrectPrivateKey;
                        break;
                    case System.Net.HttpStatusCode.Gone:
                        endpointAgentDetailsBrief.FailureReason = Contracts.Data.FailureReason.InvalidCredentials;
                        break;
                    default:
                        endpointAgentDetailsBrief.FailureReason = Contracts.Data.FailureReason.Unknown;
                        break;
                }
                return endpointAgentDetailsBrief;
            }

            // A non-failure result with no data returns null rather than an empty brief, so
            // callers must tell null apart from a failure brief.
            if (endpointAgentDetailsResult.Data == null)
            {
                return null;
            }

            endpointAgentDetailsBrief.Id = endpointAgentDetailsResult.Data.Id;
            endpointAgentDetailsBrief.CustomerEntityId = endpointAgentDetailsResult.Data.CustomerEntityId;
            endpointAgentDetailsBrief.CustomerName = endpointAgentDetailsResult.Data.CustomerName;
            endpointAgentDetailsBrief.GroupLabelId = endpointAgentDetailsResult.Data.GroupLabelId;

            return endpointAgentDetailsBrief;
        }
    }
}
