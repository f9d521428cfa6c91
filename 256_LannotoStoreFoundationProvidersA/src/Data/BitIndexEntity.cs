/*
 * Stores one table row per realm and index: the realm is the partition key, an inverted index is
 * the row key, and an entity identifier is kept as an encoded string property. The readable index
 * is recovered by subtracting the row key's number from ulong.MaxValue. Deletion is a soft flag
 * carried by DeletedTimestamp, where a fixed sentinel means the row is live.
 */
using System;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Providers.Azure.Exceptions;
using Microsoft.Azure.Cosmos.Table;

namespace Lannoto.Store.Foundation.Providers.Azure.Data
{
    public class BitIndexEntity : TableEntity
    {
        public BitIndexEntity()
        {
        }

        public BitIndexEntity(string realmId, string invertedIndex, string entityContainerHashId,
            EntityIdentifier entity)
        {
            PartitionKey = realmId;
            RowKey = invertedIndex;
            EntityContainerHashId = entityContainerHashId;
            // New rows start live. Without this, the default DateTime.MinValue would differ from
            // NotDeleted, and Deleted would read true.
            DeletedTimestamp = NotDeleted;

            Entity = entity;
        }

        /// <summary>
        /// Not Deleted = DateTime.MaxValue
        /// </summary>
        public static readonly DateTime NotDeleted = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
      

        public string EntityContainerHashId { get; set; }

        public DateTime DeletedTimestamp { get; set; }

        /// <summary>
        /// This is the stored form of Entity, which the table ignores. A null Entity gives null,
        /// and a null stored value clears Entity instead of being decoded.
        /// </summary>
        public string EncodedEntity
        {
            get => Entity?.Encode();
            set
            {
                if (value == null)
                {
                    Entity = null;
                    return;
                }

                Entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(value);
            }
        }

        [IgnoreProperty]
        public ulong BitIndex
        {
            get
            {
                // For example, the row key "18446744073709551610" parses and yields
                // 18446744073709551615 − 18446744073709551610 = 5. A non-numeric or negative row
                // key is traced and raises BitIndexException.
                if (!ulong.TryParse(RowKey, out var invInvertedBitIndex))
                {
                    Tracer.Error(
                        $"Realm: {PartitionKey} | Entity: {EntityContainerHashId} | Couldn't parse {RowKey}", this);
                    throw new BitIndexException();
                }

                return ulong.MaxValue - invInvertedBitIndex;
            }
        }

        [IgnoreProperty]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Whether this record is marked as Deleted based on the <See cref="DeletedTimestamp"/>
        /// </summary>
        [IgnoreProperty]
        public bool Deleted 
        { 
            // Setting true stamps the current UTC time, and setting false restores the sentinel.
            // Any value other than NotDeleted reads as deleted.
            get => DeletedTimestamp != NotDeleted;
            set => DeletedTimestamp = value ? DateTime.UtcNow : NotDeleted; 
        }
    }
}
