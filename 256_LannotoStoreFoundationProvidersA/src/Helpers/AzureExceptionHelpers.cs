/*
 * Sorts Azure SDK request failures into specific storage conditions by comparing the exception's
 * HTTP status and, for most checks, its exact service error code string. Each predicate stands
 * alone and only reads Status and ErrorCode.
 */
using System.Net;
using Azure;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    internal static class AzureExceptionHelpers
    {
        public static bool IndicatesObjectNotFound(RequestFailedException ex)
        {
            // Any 404 matches, including a missing container, so callers that must tell the two
            // apart should test IndicatesContainerNotFound first.
            return ex.Status == (int) HttpStatusCode.NotFound;
        }

        public static bool IndicatesObjectStillProtected(RequestFailedException ex)
        {
            // Both the 409 status and the exact error code must match, so a 409 with any other
            // code returns false.
            return ex.Status == (int) HttpStatusCode.Conflict &&
                   ex.ErrorCode == "BlobImmutableDueToPolicy";
        }

        public static bool IndicatesInvalidHeaderValue(RequestFailedException ex)
        {
            return ex.Status == (int)HttpStatusCode.BadRequest &&
                   ex.ErrorCode == "InvalidHeaderValue";
        }

        public static bool IndicatesAuthenticationError(RequestFailedException ex)
        { 
              // Only 403 is checked, so a 401 returns false.
              return ex.Status == (int)HttpStatusCode.Forbidden;
        }

        public static bool IndicatesContainerNotFound(RequestFailedException ex)
        {
            return ex.Status == (int)HttpStatusCode.NotFound &&
                   ex.ErrorCode == "ContainerNotFound";
        }

        public static bool InvalidRetentionPeriodSet(RequestFailedException ex)
        {
            return ex.Status == (int) HttpStatusCode.BadRequest &&
                   ex.ErrorCode == "ImmutabilityPolicyReduceOnLockedPolicy";
        }

        public static bool IndicatesImmutabilityDisabled(RequestFailedException ex)
        {
            return ex.Status == (int)HttpStatusCode.BadRequest &&
                   ex.ErrorCode == "ImmutableStorageWithVersioningIsNotEnabled";
        }

        public static bool IndicatesDeleteOnLockedImmutabilityPolicy(RequestFailedException ex)
        {
            return ex.Status == (int)HttpStatusCode.BadRequest &&
                   ex.ErrorCode == "ImmutabilityPolicyDeleteOnLockedPolicy";
        }
    }
}
