/*
 * Maps each entity container in a realm to a 64-bit bit index stored as rows of an Azure table,
 * one partition per realm. GetBitIndex looks up the live row for a container and, if none exists,
 * CreateBitIndex first tries to reclaim a soft-deleted row through AttemptReplaceDeleted and
 * ReplaceDeleted, and otherwise inserts a row one past the latest index. DeleteBitIndex only
 * stamps a deletion time, which is what makes a row reclaimable later. GetBitIndexEntity is the
 * shared lookup behind these paths, while DeleteAllBitIndices removes rows physically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Data;
using Lannoto.Store.Foundation.Providers.Azure.Exceptions;
using LannotoTableStorage = Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Helpers
{
    public static class EntityMapTable
    {
        /// <summary>
        /// Rejects a null table, an empty realm id, a null entity or a null or empty container hash
        /// id, using the parameter name as the exception message.
        /// </summary>
        private static void Validate(LannotoTableStorage.CloudTable emTable, Guid realmId, string entityContainerHashId, EntityIdentifier entity)
        {
            if (emTable == null)
            {
                throw new NullReferenceException(nameof(emTable));
            }

            if (realmId == Guid.Empty)
            {
                throw new NullReferenceException(nameof(realmId));
            }

            if (entity == null)
            {
                throw new NullReferenceException(nameof(entity));
            }

            if (string.IsNullOrEmpty(entityContainerHashId))
            {
                throw new NullReferenceException(nameof(entityContainerHashId));
            }
        }

        /// <summary>
        /// Gets the unique index for a provided entity and entity content
        /// </summary>
        /// <param name="emTable">The table to connect to</param>
        /// <param name="realmId">Realm id to connect to</param>
        /// <param name="entityContainerHashId">Entity Container ID (path) to query against</param>
        /// <param name="entity">Entity info to get from</param>
        /// <returns>The 64-bit unique index that points to a specific entity within a realm</returns>
        public static ulong GetBitIndex(LannotoTableStorage.CloudTable emTable, Guid realmId, string entityContainerHashId, EntityIdentifier entity)
        {
            Validate(emTable, realmId, entityContainerHashId, entity);

            // Only rows that are not marked deleted match here, so a soft-deleted container gets a
            // new or reclaimed index rather than its old one.
            BitIndexEntity row = GetBitIndexEntity(emTable, realmId, entityContainerHashId);
            if (row == null)
            {
                return CreateBitIndex(emTable, realmId, entityContainerHashId, entity);
            }

            return row.BitIndex;
        }

        /// <summary>
        /// Reclaiming a deleted row is tried before a new index is allocated, so freed indices are
        /// reused and the index range stays compact.
        /// </summary>
        private static ulong CreateBitIndex(LannotoTableStorage.CloudTable emTable, Guid realm, string entityContainerHashId, EntityIdentifier entity)
        {
            Tracer.Info($"Creating Bit Index for {realm}:{entityContainerHashId}");

            //create a new bit index to map an entity with, first swapping deleted or creating new
            ulong? index = AttemptReplaceDeleted(emTable, realm, entityContainerHashId, entity);
            if (index.HasValue)
            {
                return index.Value;
            }

            //otherwise, get the most recently added index
            var latestQuery = new LannotoTableStorage.TableQuery<BitIndexEntity>().Where(AzureCommon.PartitionKeyMatchFilter(realm.ToString()));
            // Azure Table returns rows in ascending row-key order within a partition, and row keys
            // are written as ulong.MaxValue minus the index, so the first row is the one with the
            // highest index. This query does not filter on deletion, so deleted rows still count
            // toward the latest index.
            latestQuery.TakeCount = 1;
            var row = AzureCommon.ExecuteQuery(emTable, latestQuery).FirstOrDefault();

            //generate a new index
            ulong newIndex = 0;
            BitIndexEntity newRow = null;
            // An empty partition gets index 0, whose row key is ulong.MaxValue itself,
            // 18446744073709551615.
            if (row == null)
            {
                string partnerKey = $"{ulong.MaxValue:D19}";
                newRow = new BitIndexEntity(realm.ToString(), partnerKey, entityContainerHashId, entity);
            }
            else
            {
                // For example, if the latest row has index 5, the new index is 6 and its row key
                // is 18446744073709551609.
                newIndex = row.BitIndex + 1;
                string partnerKey = $"{ulong.MaxValue - newIndex:D19}";
                newRow = new BitIndexEntity(realm.ToString(), partnerKey, entityContainerHashId, entity);
            }

            //insert the new row as an atomic operation
            LannotoTableStorage.TableOperation insertOperation = LannotoTableStorage.TableOperation.Insert(newRow);
            // Insert fails if the row key already exists, so two callers racing for the same next
            // index cannot both take it; the loser's error is logged and rethrown to the caller.
            try
            {
                var result = emTable.Execute(insertOperation);
                if (result.HttpStatusCode == (int)HttpStatusCode.Created || result.HttpStatusCode == (int)HttpStatusCode.NoContent)
                {
                    return newRow.BitIndex;
                }

                Tracer.Error($"Realm: {realm} | Entity: {entityContainerHashId} | Index {newIndex}:{entityContainerHashId} creation failed with code {result.HttpStatusCode}");
                throw new BitIndexException();
            }
            catch (Exception ex)
            {
                // This also catches the BitIndexException thrown just above, so every failure is
                // logged at debug level before it propagates.
                Tracer.Debug($"Realm: {realm} | Entity: {entityContainerHashId} | Index {newIndex}:{entityContainerHashId} creation failed. ", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a filter from the realm partition, an optional container hash id match and a
        /// deletion filter, then returns the first matching row or null. With a deletedTimestamp
        /// the deletion filter is built from that time; without one, only rows that are not deleted
        /// match.
        /// </summary>
        internal static BitIndexEntity GetBitIndexEntity(LannotoTableStorage.CloudTable emTable, Guid realm, string entityContainerHashId = null, DateTime? deletedTimestamp = default(DateTime?))
        {
            var filters = new System.Text.StringBuilder();

            //get the current bit index
            var partitionKeyMatch = AzureCommon.PartitionKeyMatchFilter(realm.ToString());
            filters.Append(partitionKeyMatch);

            var query = new LannotoTableStorage.TableQuery<BitIndexEntity>();
            if (!string.IsNullOrEmpty(entityContainerHashId))
            {
                var entityFilter = AzureCommon.EntityIdentifierMatchFilter(entityContainerHashId);
                filters.Append(" and");
                filters.Append($" {entityFilter}");
            }
            else
            {
                //if there's no entityContainerHashId, get all the non-deleted entities and only get the first one
                query.TakeCount = 1;
            }


            var deletedFilter = deletedTimestamp.HasValue ? AzureCommon.DeleteTimestampFilter(deletedTimestamp.Value) : AzureCommon.NotDeletedFilter();
            filters.Append(" and");
            filters.Append($" {deletedFilter}");
            query.FilterString = filters.ToString();

            // Take(1) caps the enumeration at one row, so the query result is read at most once.
            var items = AzureCommon.ExecuteQuery(emTable, query).Take(1);
            switch (items.Count())
            {
                case 0:
                    return null;
                case 1:
                    return items.First();
                default:
                    Tracer.Error($"Realm: {realm} | Entity: {entityContainerHashId} | Multiple BitIndices.");
                    throw new BitIndexException();
            }
        }

        /// <summary>
        /// Retries reclaiming a deleted row up to three times when an attempt throws, for example
        /// when another caller reclaims the same row first. If no deleted row is found, the loop
        /// ends at once. Null is returned both then and after the retries run out, and the caller
        /// then allocates a new index.
        /// </summary>
        private static ulong? AttemptReplaceDeleted(LannotoTableStorage.CloudTable emTable, Guid realm, string entityContainerHashId, EntityIdentifier entity)
        {
            bool hasBeenThrown = false;
            int maxRetries = 3;
            do
            {
                try
                {
                    var index = ReplaceDeleted(emTable, realm, entityContainerHashId, entity);
                    if (!index.HasValue)
                    {
                        hasBeenThrown = false;
                    }
                    else
                    {
                        return new ulong?(index.Value);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Info(ex.Message, typeof(EntityMapTable));
                    hasBeenThrown = true;
                    maxRetries--;
                }
            } while (hasBeenThrown && maxRetries > 0);

            return null;
        }

        private static ulong? ReplaceDeleted(LannotoTableStorage.CloudTable emTable, Guid realm, string entityContainerHashId, EntityIdentifier entity)
        {
            // Passes the current UTC time to the deletion-timestamp filter and takes the first
            // deleted row it matches, with no container filter.
            var row = GetBitIndexEntity(emTable, realm, null, DateTime.UtcNow);
            if (row == null)
            {
                return null;
            }

            // The row keeps its keys and so its index, but is reassigned to the new container and
            // entity and marked as not deleted.
            row.EntityContainerHashId = entityContainerHashId;
            row.DeletedTimestamp = BitIndexEntity.NotDeleted;
            row.Entity = entity;

            // Replace uses the ETag read with the row, so if the row changed since it was read,
            // the call throws and AttemptReplaceDeleted retries with a fresh lookup.
            LannotoTableStorage.TableOperation replaceOperation = LannotoTableStorage.TableOperation.Replace(row);
            var result = emTable.Execute(replaceOperation);
            // A successful replace answers 204 No Content; any other code is treated as failure.
            if (result.HttpStatusCode != (int)HttpStatusCode.NoContent)
            {
                Tracer.Error($"Realm: {realm} | Entity: {entityContainerHashId} | Couldn't replace BitIndex.");
                throw new BitIndexException();
            }

            return row.BitIndex;
        }

        /// <summary>
        /// Checks to see if the bit index exists for a given realm and entity container
        /// </summary>
        /// <param name="emTable">The bit index table</param>
        /// <param name="realmId">Realm id to look for</param>
        public static bool BitIndexExists(LannotoTableStorage.CloudTable emTable, Guid realmId, string entityContainerHashId)
        {
            // Reports only rows that are not deleted, so a soft-deleted container counts as
            // absent.
            return null != GetBitIndexEntity(emTable, realmId, entityContainerHashId);
        }

        /// <summary>
        /// Deletes all bit indices in a realm. To be used with caution.
        /// </summary>
        public static void DeleteAllBitIndices(LannotoTableStorage.CloudTable emTable, Guid realmId)
        {
            // All rows of one realm share a partition key, which lets them be deleted in entity
            // group batches.
            var partitionKeyMatch = AzureCommon.PartitionKeyMatchFilter(realmId.ToString());
            var query = new LannotoTableStorage.TableQuery<BitIndexEntity>().Where(partitionKeyMatch);

            var rows = AzureCommon.ExecuteQuery(emTable, query);

            var batchOperation = new LannotoTableStorage.TableBatchOperation();

            int batchCount = 0;
            foreach (var row in rows)
            {
                var operation = LannotoTableStorage.TableOperation.Delete(row);
                batchOperation.Add(operation);

                // Azure Table batches accept at most 100 operations, so the batch is sent and
                // cleared each time it reaches that size. For example, 250 rows go out as batches
                // of 100, 100 and then 50 after the loop.
                if (++batchCount >= 100)
                {
                    emTable.ExecuteBatch(batchOperation);
                    batchOperation.Clear();
                    batchCount = 0;
                }
            }

            if (batchOperation.Count > 0)
            {
                emTable.ExecuteBatch(batchOperation);
            }
        }

        /// <summary>
        /// Soft-deletes the live row of a container by stamping the current UTC time, leaving the
        /// row and its index in the table for later reuse. Throws BitIndexException when the
        /// container has no live row or the replace does not return 204.
        /// </summary>
        public static void DeleteBitIndex(LannotoTableStorage.CloudTable emTable, Guid realm, string entityContainerHashId)
        {
            var row = GetBitIndexEntity(emTable, realm, entityContainerHashId);
            if (row == null)
            {
                Tracer.Info($"No deleted entities found for realm {realm}.", typeof(EntityMapTable));
                Tracer.Error($"Realm: {realm} | Entity: {entityContainerHashId} | BitIndex not found.");

                throw new BitIndexException();
            }

            row.DeletedTimestamp = DateTime.UtcNow;

            LannotoTableStorage.TableOperation operation = LannotoTableStorage.TableOperation.Replace(row);
            var result = emTable.Execute(operation);
            if (result.HttpStatusCode != (int)HttpStatusCode.NoContent)
            {
                Tracer.Error($"Realm: {realm} | Entity: {entityContainerHashId} | Couldn't set BitIndex as deleted.");

                throw new BitIndexException();
            }

            Tracer.Info($"Deleted bit index: {row.EntityContainerHashId}", typeof(EntityMapTable));
        }

        /// <summary>
        /// Queries every partition in the table rather than a single realm, then removes duplicate
        /// entities using EntityIdentifier's equality.
        /// </summary>
        public static IEnumerable<EntityIdentifier> GetAllEntitiesNotDeleted(LannotoTableStorage.CloudTable emTable)
        {
            var notDeletedFilter = AzureCommon.NotDeletedFilter();
            var query = new LannotoTableStorage.TableQuery<BitIndexEntity>().Where(notDeletedFilter);

            var result = AzureCommon.ExecuteQuery(emTable, query);
            return result.Select(entities => entities.Entity).Distinct();
        }

        /// <summary>
        /// The table name is the fixed prefix "entitymap" followed by the realm id as converted by
        /// AzureCommon.ConvertRealmIdToString.
        /// </summary>
        public static string GetEntityMapTableName(Guid realmId)
        {
            return "entitymap" + AzureCommon.ConvertRealmIdToString(realmId);
        }
    }
}
