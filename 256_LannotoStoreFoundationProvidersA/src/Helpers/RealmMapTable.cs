/*
 * Reads and writes the table that maps realm ids (partition key) to realm hashes (row key). Each
 * call blocks on the async table API, so storage errors come up wrapped in an aggregate exception.
 * SetRealmMap checks for the hash before it writes, and the lookups expect at most one row per
 * realm id.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Data;
using Lannoto.Store.Foundation.Providers.Azure.Exceptions;
using Microsoft.WindowsAzure.Storage.Table;
using System;
using System.Linq;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public static class RealmMapTable
    {
        public static bool RealmMapExists(CloudTable rmTable, Guid realmId, string realmHash)
        {
            var tQuery = TableOperation.Retrieve<RealmEntity>(realmId.ToString(), realmHash);
            var response = rmTable.ExecuteAsync(tQuery, AzureCommon.GetTableRequestOptions(), null);
            // A retrieve of a missing row does not throw; it returns a null entity, which makes
            // this false.
            return response.Result.Result is RealmEntity;
        }

        public static string GetRealmMapping(CloudTable rmTable, Guid realmId)
        {
            var filter = AzureTableCommon.PartitionKeyMatchFilter(realmId);
            var tQuery = new TableQuery<RealmEntity>().Where(filter);
            TableContinuationToken token = null;
            // Only the first segment of results is read, because the token is never passed on.
            var response = rmTable.ExecuteQuerySegmentedAsync(tQuery, token, AzureCommon.GetTableRequestOptions(), null);            
            var results = response.Result.Results.ToArray();
            // Zero rows means the realm is unknown and two or more means the table holds duplicate
            // ids; only a single row yields its row key, which is the realm hash.
            switch (results.Count())
            {
                case 0:
                    throw new RealmMapNotFoundException(realmId);
                case 1:
                    return results[0].RowKey;
                default:
                    throw new MultipleRealmsForIdException(realmId);
            }
        }

        private static bool IsRealmHashPresent(CloudTable rmTable, string realmHash)
        {
            var realmHashFilter = AzureTableCommon.RowKeyMatchFilter(realmHash);
            var realmHashQuery = new TableQuery<RealmEntity>().Where(realmHashFilter);
            // Only whether a row exists matters, so one result is enough. The filter is on the row
            // key alone, so it searches across every realm id.
            realmHashQuery.TakeCount = 1;
            TableContinuationToken token = null;
            var response = rmTable.ExecuteQuerySegmentedAsync(realmHashQuery, token, AzureCommon.GetTableRequestOptions(), null);

            return response.Result.Results.Any();
        }

        public static void SetRealmMap(CloudTable rmTable, Guid realmId, string realmHash, RealmSelector realmSelector)
        {
            // Verify there is no conflict
            if (IsRealmHashPresent(rmTable, realmHash))
            {
                throw new RealmMapConflictException(Exceptions.AzureExceptionMessages.RealmHashAlreadyMapped);
            }
            // Because of the check above, this insert-or-replace normally adds a new row rather
            // than overwriting one.
            var tupsert = TableOperation.InsertOrReplace(new RealmEntity(realmId, realmHash, realmSelector));
            var response = rmTable.ExecuteAsync(tupsert, AzureCommon.GetTableRequestOptions(), null);
            // Blocks so that a failed write throws here and is not lost.
            response.Wait();
        }

        public static void DeleteRealm(CloudTable rmTable, Guid realmId)
        {
            var idFilter = AzureTableCommon.PartitionKeyMatchFilter(realmId);
            var realmQuery = new TableQuery<RealmEntity>().Where(idFilter);
            TableContinuationToken token = null;
            var response = rmTable.ExecuteQuerySegmentedAsync(realmQuery, token, AzureCommon.GetTableRequestOptions(), null);
            // Duplicates are rejected before anything is deleted, so no rows are removed. With no
            // rows, nothing is deleted and no error is raised.
            if (response.Result.Results.Count > 1)
            {
                throw new Exception($"Realm table contains duplicate realm id {realmId}. ");
            }
            foreach (var entity in response.Result)
            {
                Tracer.Info($"Deleting entity: {entity.RowKey} of realm ID: {realmId}", typeof(RealmMapTable));
                // The delete carries the ETag read by the query, so it fails if the row changed
                // after it was read.
                var tdelete = TableOperation.Delete(entity);               
                var deleteTask = rmTable.ExecuteAsync(tdelete, AzureCommon.GetTableRequestOptions(), null);
                deleteTask.Wait();
                Tracer.Info($"Deleted entity: {entity.RowKey} of realm ID: {realmId}", typeof(RealmMapTable));
            }
        }
    }
}
