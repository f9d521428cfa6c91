/*
 * Extension methods that read the error code and HTTP status from the two Azure StorageException
 * types. They return null or status 0 when the exception or its request information is null.
 */
using System.Net;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public static class Extension
    {
        public static string GetErrorCode(this Microsoft.Azure.Storage.StorageException exception)
        {
            return exception?.RequestInformation?.ErrorCode;
        }

        public static string GetErrorCode(this Microsoft.Azure.Cosmos.Table.StorageException exception)
        {
            var errorCode = exception?.RequestInformation?.ErrorCode;
            if (string.IsNullOrEmpty(errorCode))
                errorCode = exception?.RequestInformation?.ExtendedErrorInformation?.ErrorCode;
            return errorCode;
        }

        public static HttpStatusCode GetHttpStatusCode(this Microsoft.Azure.Storage.StorageException exception)
        {
            // Status 0 matches no named HttpStatusCode member, so callers can tell a missing
            // status from a real one.
            return (HttpStatusCode)(exception?.RequestInformation?.HttpStatusCode ?? 0);
        }

        public static HttpStatusCode GetHttpStatusCode(this Microsoft.Azure.Cosmos.Table.StorageException exception)
        {
            return (HttpStatusCode)(exception?.RequestInformation?.HttpStatusCode ?? 0);
        }
    }
}
