using Azure;
using System.Net;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
  /// <summary>The azure helpers.</summary>
  internal static class AzureHelpers
  {
    /// <summary>The indicates object not found.</summary>
    /// <param name="ex">The ex.</param>
    /// <returns>The System.Boolean.</returns>
    public static bool IndicatesObjectNotFound(this RequestFailedException ex)
    {
      // Any 404 counts, whether the blob or its container is missing; use
      // IndicatesContainerNotFound to tell the container case apart.
      return ex.Status == (int)HttpStatusCode.NotFound;
    }

    /// <summary>The indicates object still protected.</summary>
    /// <param name="ex">The ex.</param>
    /// <returns>The System.Boolean.</returns>
    public static bool IndicatesObjectStillProtected(this RequestFailedException ex)
      => IndicatesObjectStillProtected(ex.Status, ex.ErrorCode);

    /// <summary>
    /// Reads the error code from the response header, for cases where a Response is inspected
    /// without an exception being thrown.
    /// </summary>
    public static bool IndicatesObjectStillProtected(this Response response)
      => IndicatesObjectStillProtected(response.Status, response.GetErrorCode());

    /// <summary>
    /// Both parts must match: a 409 with any other error code is an ordinary conflict, not an
    /// immutability block.
    /// </summary>
    public static bool IndicatesObjectStillProtected(int statusCode, string errorCode)
    {
      return (statusCode == (int)HttpStatusCode.Conflict && errorCode == AzureApiErrorCodes.BlobImmutableDueToPolicy);
    }

    public static bool IndicatesInvalidHeaderValue(RequestFailedException ex)
      => ex.Status == (int)HttpStatusCode.BadRequest && ex.ErrorCode == AzureApiErrorCodes.InvalidHeaderValue;

    /// <summary>The indicates authentication error.</summary>
    /// <param name="ex">The ex.</param>
    /// <returns>The System.Boolean.</returns>
    public static bool IndicatesAuthenticationError(RequestFailedException ex)
      => ex.Status == (int)HttpStatusCode.Forbidden;

    /// <summary>The indicates container not found.</summary>
    /// <param name="ex">The ex.</param>
    /// <returns>The System.Boolean.</returns>
    public static bool IndicatesContainerNotFound(RequestFailedException ex)
      => ex.Status == (int)HttpStatusCode.NotFound && ex.ErrorCode == AzureApiErrorCodes.ContainerNotFound;

    /// <summary>
    /// Specified policy might be wrong.
    /// Try to remove and set new policy with a valid value.
    /// </summary>
    public static bool InvalidRetentionPeriodSet(this RequestFailedException ex)
      => ex.Status == 400 && ex.ErrorCode == AzureApiErrorCodes.ImmutabilityPolicyReduceOnLockedPolicy;

    /// <summary>
    /// `ImmutableStorageWithVersioningEnabled` is enabled only when you set the policy.
    /// If a user changes the policy later, this exception will still occur.
    /// You can't disable immutability once the policy has been set.
    /// </summary>
    public static bool IndicatesImmutabilityDisabled(this RequestFailedException ex)
     => ex.Status == 400 && ex.ErrorCode == AzureApiErrorCodes.ImmutableStorageWithVersioningIsNotEnabled;

    /// <summary>
    /// Thrown when deleting a locked immutability policy; a locked policy cannot be removed, so
    /// retrying does not help.
    /// </summary>
    public static bool IndicatesDeleteOnLockedImmutabilityPolicy(this RequestFailedException ex)
     => ex.Status == 400 && ex.ErrorCode == AzureApiErrorCodes.ImmutabilityPolicyDeleteOnLockedPolicy;

    /// <summary>
    /// Compares the raw integer status, so codes outside HttpStatusCode still compare correctly.
    /// </summary>
    public static bool HasStatusCode(Response response, HttpStatusCode statusCode)
      => response.Status == (int)statusCode;

    /// <summary>
    /// True when the status matches either code, for example 404 or 409.
    /// </summary>
    public static bool HasStatusCode(this Response response, HttpStatusCode statusCode1, HttpStatusCode statusCode2)
      => HasStatusCode(response, statusCode1) || HasStatusCode(response, statusCode2);
  }
}
