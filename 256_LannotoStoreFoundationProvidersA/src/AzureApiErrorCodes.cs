/*
 * Holds the service error-code strings that the helper checks compare, by exact case-sensitive
 * equality, against a failed response's error code, each check also requiring a specific HTTP
 * status.
 */
namespace Lannoto.Store.Foundation.Providers.Azure
{
  internal static class AzureApiErrorCodes
  {
    /// <summary>
    /// Error code is in response header called `x-ms-error-code`
    /// </summary>
    public const string BlobImmutableDueToPolicy = "BlobImmutableDueToPolicy";

    public const string BlobNotFound = "BlobNotFound";
    public const string InvalidHeaderValue = "InvalidHeaderValue";
    /// <summary>
    /// Matches only together with status 404, so a 404 carrying another error code is not treated
    /// as a missing container.
    /// </summary>
    public const string ContainerNotFound = "ContainerNotFound";
    public const string InvalidQueryParameterValue = "InvalidQueryParameterValue";
    public const string ImmutabilityPolicyReduceOnLockedPolicy = "ImmutabilityPolicyReduceOnLockedPolicy";
    public const string ImmutableStorageWithVersioningIsNotEnabled = "ImmutableStorageWithVersioningIsNotEnabled";
    public const string ImmutabilityPolicyDeleteOnLockedPolicy = "ImmutabilityPolicyDeleteOnLockedPolicy";
  }
}
