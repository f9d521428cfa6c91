/*
 * Table storage row that maps a realm id to a realm hash and keeps the realm selector's settings.
 * Each realm id is one partition, and the hash is the row key inside it.
 */
using Lannoto.Store.Contracts;
using Microsoft.WindowsAzure.Storage.Table;
using System;

namespace Lannoto.Store.Foundation.Providers.Azure.Data
{
    public class RealmEntity : TableEntity
    {
        public string DedupServiceId;
        public int Compression;
        public int EncryptionAlgo;
        public long KeyCheckValue;
        public string EncodedPartition;

        /// <summary>
        /// Parameterless constructor lets the table client build instances when it reads rows back.
        /// </summary>
        public RealmEntity() { }

        public RealmEntity(Guid realmId, string realmHash, RealmSelector realmSelector)
        {
            PartitionKey = realmId.ToString();
            RowKey = realmHash;
            DedupServiceId = realmSelector.DedupServiceId;
            // Enum settings are stored as their integer values, so changing the numbering of those
            // enums changes how existing rows read back.
            Compression = (int)realmSelector.Compression;
            EncryptionAlgo = (int)realmSelector.EncryptionAlgo;
            KeyCheckValue = realmSelector.KeyCheckValue;
            EncodedPartition = realmSelector.EncodedPartition;
        }
    }
}
