/*
 * Builds the delete-objects response from the objects that could not be deleted, and traces a
 * warning or error first when either list is given. The response carries both lists merged into
 * one, so callers see a single not-deleted set.
 */
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response;
using Lannoto.Store.Utils;
using Lannoto.Common.Tracing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Lannoto.Store.Foundation.Providers.Common.BackupLocationManagement.Api
{
    public static class BackupLocationApiResponseBuilder
    {
        public static DeleteObjectsResponse BuildDeleteObjectsResponse(
            List<ObjectInfo> stillProtected,
            List<ObjectInfo> unexpectedErrors,
            object caller,
            [CallerMemberName] string memberName = null)
        {
            // Any non-null list, even an empty one, triggers the trace. The level is Error
            // whenever unexpected errors are passed and Warn otherwise.
            if (stillProtected != null
                || unexpectedErrors != null)
            {
                Tracer.Trace(
                    (unexpectedErrors == null) ? TraceLevel.Warn : TraceLevel.Error,
                    "Could not delete all objects",
                    new Dictionary<string, object>
                    {
                        { "Still protected", stillProtected },
                        { "Unexpected error", unexpectedErrors },
                    },
                    caller,
                    memberName);
            }

            // The null-conditional passes a null result from ConcatAll straight through, so the
            // response may hold null rather than an empty list.
            var notDeletedObjects = CollectionHelpers
                .ConcatAll<ObjectInfo>(stillProtected, unexpectedErrors)
                ?.ToList();

            return new DeleteObjectsResponse(notDeletedObjects);
        }
    }
}
