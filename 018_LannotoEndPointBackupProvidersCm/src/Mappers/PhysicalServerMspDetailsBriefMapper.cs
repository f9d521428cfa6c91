/*
 * Converts an SDK MSP-details result into the agent's MSP brief. On failure, only a discovery
 * failure reason derived from the HTTP status is set. Otherwise the public IP, MSP entity details,
 * replace flag and subscription status are copied.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Contracts.Dto.Api;
using WelleRix.Contracts.Dto.EndpointApi;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Sdk.Contracts.Enums.Results;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.CmcClient.Mappers
{
    public static class PhysicalServerMspDetailsBriefMapper
    {
        /// <summary>
        /// Expects a non-null result. Only Outcome.Failure takes the failure branch; other outcomes
        /// fall through to the data check.
        /// </summary>
        public static EndpointMspDetailsBrief ToEndpointMspDetailsBrief(
            this CloudReturnResult<EndpointManagerMspDetails> endpointMspDetailsResult)
        {
            var endpointManagerMspDetailsBrief = new EndpointMspDetailsBrief();

            if (endpointMspDetailsResult.Outcome == Outcome.Failure)
            {
                // Unlike the agent-details mapper, here 401 Unauthorized gives IncorrectPrivateKey
                // and 403 Forbidden gives InvalidCredentials. Anything else, such as 404, is
                // Unknown.
                switch (endpointMspDetailsResult.HttpStatusCode)
                {
                    case System.Net.HttpStatusCode.Unauthorized:
                        endpointManagerMspDetailsBrief.DiscoverFailureReason = Contracts.Data.FailureReason.IncorrectPrivateKey;
                        break;
                    case System.Net.HttpStatusCode.Forbidden:
                        endpointManagerMspDetailsBrief.DiscoverFailureReason = Contracts.Data.FailureReason.InvalidCredentials;
                        break;
                    default:
                        endpointManagerMspDetailsBrief.DiscoverFailureReason = Contracts.Data.FailureReason.Unknown;
                        break;
                }
                return endpointManagerMspDetailsBrief;
            }

            // A non-failure result without data returns null rather than an empty brief.
            if (endpointMspDetailsResult.Data == null)
            {
                return null;
            }
            endpointManagerMspDetailsBrief.PublicIp = endpointMspDetailsResult.Data.IpAddress;
            // Null MSP details stay null through ToEntityDetailsBrief.
            endpointManagerMspDetailsBrief.MspDetails =
                endpointMspDetailsResult.Data.MspDetails.ToEntityDetailsBrief();
            endpointManagerMspDetailsBrief.ReplacingEndpointManager =
                endpointMspDetailsResult.Data.ReplaceExistingEndpointManager;
            endpointManagerMspDetailsBrief.SubscriptionStatus = endpointMspDetailsResult.Data.SubscriptionStatus;
            return endpointManagerMspDetailsBrief;
        }

        /// <summary>
        /// Copies display name, type code, id and name. It is private, so only the MSP details
        /// above use it.
        /// </summary>
        private static EntityDetailsBrief ToEntityDetailsBrief(this EntityDetails entityDetails)
        {
            return entityDetails == null ? null : new EntityDetailsBrief
            {
                DisplayName = entityDetails.DisplayName,
                EntityTypeCode = entityDetails.EntityTypeCode,
                Id = entityDetails.Id,
                Name = entityDetails.Name,
            };
        }
    }
}
