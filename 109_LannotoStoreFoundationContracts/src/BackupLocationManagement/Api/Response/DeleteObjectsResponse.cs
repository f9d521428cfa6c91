/*
 * Reports the outcome of a bulk delete as the list of entries that were not deleted, stored as
 * passed.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api.Response
{
    public class DeleteObjectsResponse
    {
        public readonly IList<ObjectInfo> NotDeletedObjects;

        public DeleteObjectsResponse(IList<ObjectInfo> notDeletedObjects)
        {
            NotDeletedObjects = notDeletedObjects;
        }
    }
}
