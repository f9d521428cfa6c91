/*
 * Reads a response's service error code from its x-ms-error-code header, returning null when the
 * header is missing.
 */
using Azure;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
  internal static class AzureExtensions
  {
    public static string GetErrorCode(this Response response)
    {
      return !response.Headers.TryGetValue("x-ms-error-code", out var value) ? null : value;
    }
  }
}
