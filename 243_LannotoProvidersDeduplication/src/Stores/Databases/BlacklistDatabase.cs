/*
 * Keeps a SQLite record of "black" blocks. Each black block is a raw data file location (file id
 * and offset) plus its 16-byte plaintext checksum, which is stored as two 64-bit integer columns.
 * A block may later get a replacement good location. The Entity and AffectedEntity tables link
 * each encoded entity to the black blocks it depends on, keeping one LastUsed timestamp in UTC
 * ticks per link. A block row has to exist, created by InsertOrIgnoreBlock, before
 * InsertAffectedEntity can link an entity to it. UpdateBlacklist sets the good location, and
 * RemoveAffectedEntities then drops links to blocks that have one and removes entities left with
 * no links. The schema is the set of items returned by GetSchemaItems, and UpgradeSchema moves
 * older databases to the current version step by step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;
using System.Data.SQLite;
using Lannoto.Common.Core;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    public class BlacklistDatabase : Database
    {
        /// <summary>
        /// Returned by GetSchemaVersion and the version UpgradeSchema must reach. If this is raised
        /// without a matching new upgrade step, UpgradeSchema throws NotSupportedException.
        /// </summary>
        public const int CurrentVersion = 3;

        public BlacklistDatabase(string path, ILogProvider logger)
            : base(path, logger)
        {
        }

        /// <summary>
        /// Adds the block unless a row with the same checksum pair, RdfId and RdfOffset already
        /// exists; the unique index makes INSERT OR IGNORE skip it. Every exception, including the
        /// argument checks below, is logged and rethrown wrapped in ALTERR_DEDUP_DB_029, so callers
        /// see the original only as InnerException.
        /// </summary>
        public void InsertOrIgnoreBlock(int rawDataFileId, long rawDataFileOffset, byte[] plaintextChecksum)
        {
            try
            {
                if (rawDataFileId <= 0) throw new ArgumentOutOfRangeException("rawDataFileId");
                if (rawDataFileOffset < 0) throw new ArgumentOutOfRangeException("rawDataFileOffset");
                // The checksum must be exactly 16 bytes; it is stored as the pair tsum.Item1/Item2
                // in the two INTEGER checksum columns.
                if (plaintextChecksum == null || plaintextChecksum.Length != 16) throw new ArgumentException("plaintextChecksum");

                var tsum = LannotoConverter.SplitChecksum(plaintextChecksum);

                SQLiteCommand cmd = PrepareSql(
                    "INSERT OR IGNORE INTO BlackBlock " +
                    "(RdfId, RdfOffset, PlainChecksum1, PlainChecksum2) " +
                    "VALUES (@I, @O, @P, @Q)",
                    new SqlParameter("@I", DbType.Int32, rawDataFileId),
                    new SqlParameter("@O", DbType.Int64, rawDataFileOffset),
                    new SqlParameter("@P", DbType.Int64, tsum.Item1),
                    new SqlParameter("@Q", DbType.Int64, tsum.Item2));

                var res = cmd.ExecuteNonQuery();

                // A result of 0 means the row already existed and was ignored, and 1 means it was
                // inserted; any other count is treated as failure.
                if (res != 0 && res != 1) throw new InvalidOperationException(string.Format("INSERT affected {0} rows instead of 0 (block already exists) or 1", res));
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to insert block to black list");
                throw new Exception("ALTERR_DEDUP_DB_029", e);
            }
        }

        /// <summary>
        /// Sets the good location on every black row with this checksum, whatever its RdfId and
        /// offset, so it can touch several rows. If the good location equals a row's own RdfId and
        /// RdfOffset, the NonSimilarBlock CHECK rejects the update and the error is wrapped in
        /// ALTERR_DEDUP_DB_030.
        /// </summary>
        public void UpdateBlacklist(byte[] plaintextChecksum, int goodRawDataFileId, long goodRawDataFileOffset)
        {
            try
            {
                if (plaintextChecksum == null || plaintextChecksum.Length != 16) throw new ArgumentException("plaintextChecksum");
                if (goodRawDataFileId <= 0) throw new ArgumentOutOfRangeException("goodRawDataFileId");
                if (goodRawDataFileOffset < 0) throw new ArgumentOutOfRangeException("goodRawDataFileOffset");

                var splitChecksum = LannotoConverter.SplitChecksum(plaintextChecksum);

                SQLiteCommand cmd = PrepareSql(
                    "UPDATE BlackBlock " +
                    "SET GoodRdfId = @goodRdfId, GoodRdfOffset = @goodRdfOffset " +
                    "WHERE PlainChecksum1 = @plainChecksum1 AND PlainChecksum2 = @plainChecksum2",
                    new SqlParameter("@goodRdfId", DbType.Int32, goodRawDataFileId),
                    new SqlParameter("@goodRdfOffset", DbType.Int64, goodRawDataFileOffset),
                    new SqlParameter("@plainChecksum1", DbType.Int64, splitChecksum.Item1),
                    new SqlParameter("@plainChecksum2", DbType.Int64, splitChecksum.Item2));

                var res = cmd.ExecuteNonQuery();

                // No matching row means the checksum was never blacklisted, and this is reported
                // as a failure.
                if (res == 0)
                    throw new InvalidOperationException("UPDATE affected no rows");
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to update black list");
                throw new Exception("ALTERR_DEDUP_DB_030", e);
            }
        }

        /// <summary>
        /// Streams rows lazily, ordered by file id and then offset, and the reader stays open until
        /// enumeration finishes or is disposed. Unlike the other methods there is no try/catch, so
        /// SQLite errors reach the caller unwrapped.
        /// </summary>
        public IEnumerable<BlockBlack> GetBlacklist()
        {
            SQLiteCommand cmd = PrepareSql(
                "SELECT RdfId, RdfOffset, PlainChecksum1, PlainChecksum2, GoodRdfId, GoodRdfOffset " +
                "FROM BlackBlock " +
                "ORDER BY RdfId, RdfOffset");

            using (var reader = cmd.ExecuteReader())
            {
                int rdfId = reader.GetOrdinal("Rdfid");
                int rdfOffset = reader.GetOrdinal("RdfOffset");
                int plainChecksum1 = reader.GetOrdinal("PlainChecksum1");
                int plainChecksum2 = reader.GetOrdinal("PlainChecksum2");
                int goodRdfId = reader.GetOrdinal("GoodRdfId");
                int goodRdfOffset = reader.GetOrdinal("GoodRdfOffset");

                while (reader.Read())
                {
                    // SQLite INTEGER values are read as Int64, so the file ids are narrowed to
                    // int. MergeChecksum rebuilds the checksum from its two halves.
                    var block = new BlockBlack((int)reader.GetInt64(rdfId), reader.GetInt64(rdfOffset), LannotoConverter.MergeChecksum(reader.GetInt64(plainChecksum1), reader.GetInt64(plainChecksum2)));
                    var goodId = reader.GetValue(goodRdfId);
                    // A NULL GoodRdfId means no replacement has been recorded yet, and the good
                    // fields keep their BlockBlack defaults. UpdateBlacklist always writes
                    // GoodRdfId and GoodRdfOffset together, so both are read whenever the id is
                    // present.
                    if (goodId != null && goodId != DBNull.Value)
                    {
                        block.GoodRawDataFileId = (int)reader.GetInt64(goodRdfId);
                        block.GoodRawDataFileOffset = reader.GetInt64(goodRdfOffset);
                    }
                    yield return block;
                }
            }
        }

        /// <summary>
        /// COUNT(*) always returns one row. The trailing return 0 is reached only if the scalar
        /// comes back null or DBNull. Failures are wrapped in ALTERR_DEDUP_DB_032.
        /// </summary>
        public int GetBlockCount()
        {
            try
            {
                SQLiteCommand cmd = PrepareSql(
                    "SELECT COUNT(*) " +
                    "FROM BlackBlock");

                object result = cmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToInt32(result);
                }
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to get number of blocks from black list with exception: " + e.Message);
                throw new Exception("ALTERR_DEDUP_DB_032", e);
            }
            return 0;
        }

        /// <summary>
        /// Inserts an entity version that is affected by the given black block. That basically means the defined entity version 
        /// depends on the rdf file offset which now contains corruption or unarchived rdf entries. The entity version means a virtual or 
        /// physical machine. A version is indicated with the lastUsed parameter which stands for the end of the vm backup at the corresponding
        /// job time.
        /// </summary>
        public void InsertAffectedEntity(EntityIdentifier entity, BlockBlack badBlock, DateTime lastUsed)
        {
            if (entity == null)
                throw new ArgumentNullException("entity");

            // For virtual machines the encoding ignores the identifier's first constructor
            // argument, so the same ClusterId and VmId always map to the same Entity row.
            string encodedEntity = EncodeEntity(entity);
            if (badBlock.PlaintextChecksum == null)
                throw new ArgumentNullException("badBlock");
            // The ticks are stored as the version and read back in GetAffectedEntities as UTC, so
            // a local time would shift the stored version; it is rejected here instead.
            if (lastUsed.Kind != DateTimeKind.Utc)
                throw new ArgumentException("lastUsed");

            using (IUnitOfWork transaction = StartTransaction())
            {
                try
                {
                    // Versions are compared as plain tick counts.
                    long version = lastUsed.Ticks;

                    // acquire Id of the entity
                    SQLiteCommand cmdEntityId = PrepareSql(
                        "SELECT EntityId " +
                        "FROM Entity " +
                        "WHERE EntityIdentifier = @entity",
                        new SqlParameter("@entity", DbType.String, encodedEntity));

                    // -1 marks "no Entity row found"; in that case the entity is inserted below
                    // within the same transaction.
                    long entityId = -1;
                    using (var reader = cmdEntityId.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            entityId = reader.GetInt64(0);
                        }
                    }

                    // add entity if it didn't exist
                    if (entityId == -1)
                    {
                        SQLiteCommand cmdInsertEntityId = PrepareSql(
                            "INSERT INTO Entity (EntityIdentifier) " +
                            "VALUES (@entity)",
                            new SqlParameter("@entity", DbType.String, encodedEntity));

                        var rows = cmdInsertEntityId.ExecuteNonQuery();

                        if (rows != 1)
                            throw new InvalidOperationException(string.Format("INSERT into Entity affected {0} rows instead of 1", rows));

                        // last_insert_rowid() returns the rowid of the insert just made, which is
                        // EntityID because that column is an INTEGER PRIMARY KEY.
                        entityId = (long)(PrepareSql("SELECT last_insert_rowid() FROM Entity").ExecuteScalar());
                    }

                    // The lookup matches the full unique key: checksum pair, file id and offset. A
                    // block with the same checksum at another location does not count.
                    var splitChecksum = LannotoConverter.SplitChecksum(badBlock.PlaintextChecksum);
                    // acquire Id of black block
                    SQLiteCommand cmdBlackId = PrepareSql(
                        "SELECT BlackBlockId " +
                        "FROM BlackBlock " +
                        "WHERE PlainChecksum1 = @ptc1 AND PlainChecksum2 = @ptc2 AND RdfId = @rdfid AND RdfOffset = @rdfoffset",
                        new SqlParameter("@ptc1", DbType.Int64, splitChecksum.Item1),
                        new SqlParameter("@ptc2", DbType.Int64, splitChecksum.Item2),
                        new SqlParameter("@rdfid", DbType.Int32, badBlock.RawDataFileId),
                        new SqlParameter("@rdfoffset", DbType.Int64, badBlock.RawDataFileOffset));

                    long blackBlockId = -1;
                    using (var reader = cmdBlackId.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            blackBlockId = reader.GetInt64(0);
                        }
                    }

                    // add entity affected by black block
                    if (blackBlockId != -1)
                    {
                        SQLiteCommand cmdLast = PrepareSql(
                            "SELECT LastUsed " +
                            "FROM AffectedEntity " +
                            "WHERE EntityId = @entityId AND " +
                            "      BlackBlockId = @blackBlockId",
                            new SqlParameter("@entityId", DbType.Int64, entityId),
                            new SqlParameter("@blackBlockId", DbType.Int64, blackBlockId));

                        // -1 stands for "no existing link", so any non-negative version counts as
                        // newer and gets written.
                        long lastUsedTicks = -1;
                        using (var reader = cmdLast.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                lastUsedTicks = reader.GetInt64(0);
                            }
                        }

                        // LastUsed only moves forward. For example, if 500 is stored, a version of
                        // 400 is skipped and 600 overwrites it through INSERT OR REPLACE on the
                        // (BlackBlockId, EntityID) primary key.
                        if (lastUsedTicks < version)
                        {
                            SQLiteCommand cmd = PrepareSql(
                                "INSERT OR REPLACE INTO AffectedEntity " +
                                "(EntityId, BlackBlockId, LastUsed) " +
                                "VALUES (@entityId, @blackBlockId, @lastUsed)",
                                new SqlParameter("@entityId", DbType.Int32, entityId),
                                new SqlParameter("@blackBlockId", DbType.Int32, blackBlockId),
                                new SqlParameter("@lastUsed", DbType.Int64, version));

                            var res = cmd.ExecuteNonQuery();
                            if (res != 0 && res != 1)
                                throw new InvalidOperationException(string.Format("INSERT into AffectedEntity affected {0} rows instead of 0 or 1", res));
                        }

                        // The commit also runs when no newer version was written, keeping any
                        // Entity row inserted above.
                        transaction.Commit();
                    }
                    else
                    {
                        // The block row must be created first with InsertOrIgnoreBlock. This
                        // exception is caught by the handler below, which rolls back again and
                        // wraps it in ALTERR_DEDUP_DB_033.
                        transaction.Rollback();
                        Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to insert affected entities. Rdf black block does not exist.  Make sure to call InsertBlackBlock() prior calling this method.");
                        throw new InvalidOperationException("Rdf black block does not exist.  Make sure to call InsertBlackBlock() prior calling this method.");
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the steps above undoes the whole transaction, including a
                    // newly inserted Entity row.
                    transaction.Rollback();
                    Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to insert affected entities with exception: " + e.Message);
                    throw new Exception("ALTERR_DEDUP_DB_033", e);
                }
            }
        }

        /// <summary>
        /// Returns, for each entity, the distinct LastUsed values of its links to blocks that still
        /// have no good location. The inner joins leave out entities without such links.
        /// group_concat returns the values as comma-separated text, which is split, parsed as ticks
        /// and turned into UTC DateTimes; for example "100,200" becomes two versions. The query
        /// does not fix the order of the values.
        /// </summary>
        public IEnumerable<AffectedEntity> GetAffectedEntities()
        {
            SQLiteCommand cmd = PrepareSql(
                "SELECT EntityIdentifier, group_concat(DISTINCT LastUsed) AS LastUsedVersion " +
                "FROM Entity INNER JOIN AffectedEntity ON Entity.EntityId = AffectedEntity.EntityId " +
                "INNER JOIN BlackBlock ON AffectedEntity.BlackBlockId = BlackBlock.BlackBlockId " +
                "WHERE BlackBlock.GoodRdfId IS NULL " +
                "GROUP BY EntityIdentifier");

            using (var reader = cmd.ExecuteReader())
            {
                int entityId = reader.GetOrdinal("EntityIdentifier");
                int lastUsed = reader.GetOrdinal("LastUsedVersion");

                while (reader.Read())
                {
                    var versions = reader.GetString(lastUsed).Split(',').Select(long.Parse).ToList();
                    // The stored text is decoded back into an EntityIdentifier. For virtual
                    // machines it is the form EncodeEntity wrote, with the first constructor
                    // argument null.
                    var entiy = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(reader.GetString(entityId));
                    yield return new AffectedEntity(
                        entiy,
                        versions.ConvertAll(version => new DateTime(version, DateTimeKind.Utc)).ToArray());
                }
            }
        }

        /// <summary>
        /// Removes the specified entity bind to a black block from the database. The entity will not be part of 
        /// the database anymore if you use GetAffectedEntities().
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool RemoveAffectedEntity(EntityIdentifier entity)
        {
            // The inner join finds the Entity id only if the entity has at least one link; when
            // there is none, ExecuteScalar yields null, HasValue is false and false is returned.
            // All of its links are deleted, but the Entity row stays until RemoveAffectedEntities
            // removes entities with no links.
            var encodedEntity = EncodeEntity(entity);
            var entityId = (long?)PrepareSql(
                "SELECT DISTINCT Entity.EntityId " +
                "FROM Entity INNER JOIN AffectedEntity ON Entity.EntityId = AffectedEntity.EntityId " +
                "WHERE Entity.EntityIdentifier = @EI",
                new SqlParameter("@EI", DbType.String, encodedEntity)).ExecuteScalar();

            return entityId.HasValue &&
                   PrepareSql(
                       "DELETE FROM AffectedEntity " +
                       "WHERE EntityId = @EI",
                       new SqlParameter("@EI", DbType.Int64, entityId.Value)).ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Removes an entity instance (encoded versioned entity) from the database.
        /// </summary>
        /// <param name="entity">A eniity to remove</param>
        /// <param name="lastUsed">A version of the eniity</param>
        /// <returns>True if successful</returns>
        public bool RemoveAffectedEntity(EntityIdentifier entity, DateTime lastUsed)
        {
            var encodedEntity = EncodeEntity(entity);
            var entityId = (long?)PrepareSql(
                "SELECT DISTINCT Entity.EntityId " +
                "FROM Entity INNER JOIN AffectedEntity ON Entity.EntityId = AffectedEntity.EntityId " +
                "WHERE Entity.EntityIdentifier = @EI",
                new SqlParameter("@EI", DbType.String, encodedEntity)).ExecuteScalar();

            // Deletes links up to and including lastUsed. For example, with links at ticks 100,
            // 200 and 300 and lastUsed 200, the 100 and 200 links are removed.
            return entityId.HasValue &&
                   PrepareSql(
                       "DELETE FROM AffectedEntity " +
                       "WHERE EntityID = @EI AND LastUsed <= @LI",
                       new SqlParameter("@EI", DbType.Int64, entityId),
                       new SqlParameter("@LI", DbType.Int64, lastUsed.Ticks)).ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Keeps a blocks instance of an entity until the date specified by the parameter (encoded versioned entity, rawdata checksums).
        /// The blocks mentioned above are not affected by the black list anymore.
        /// </summary>
        /// <param name="entity">A entiy to be part of GetAffectedEntities()</param>
        /// <param name="until">A datetime</param>
        /// <returns>False if no affected blocks were updated. Means the blocks specified are not part of the black list</returns>
        public bool KeepAffectedEntityUntil(EntityIdentifier entity, DateTime until)
        {
            var encodedEntity = EncodeEntity(entity);
            var entityId = (long?)PrepareSql(
                "SELECT DISTINCT Entity.EntityId " +
                "FROM Entity INNER JOIN AffectedEntity ON Entity.EntityId = AffectedEntity.EntityId " +
                "WHERE Entity.EntityIdentifier = @EI",
                new SqlParameter("@EI", DbType.String, encodedEntity)).ExecuteScalar();

            // The comparison is strict, so a link at exactly until is kept. With links at 100, 200
            // and 300 and until 200, only 100 is removed. Returns true if any row was deleted.
            return entityId.HasValue &&
                PrepareSql(
                   "DELETE FROM AffectedEntity " +
                   "WHERE EntityID = @EI AND LastUsed < @LI",
                   new SqlParameter("@EI", DbType.Int64, entityId),
                   new SqlParameter("@LI", DbType.Int64, until.Ticks)).ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// Removes all affected entities from the database which are bind to a black block which is not longer black.
        /// Means there is a good block with the same tuple of checksum, rdf file id and offset for the black block entries.
        /// </summary>
        /// <returns>the number of rows removed</returns>
        public int RemoveAffectedEntities()
        {
            try
            {
                using (IUnitOfWork transaction = StartTransaction())
                {
                    // Order matters: links to blocks that now have a good location are deleted
                    // first, so the second statement also removes entities whose last links just
                    // went, as well as any left empty by RemoveAffectedEntity. Both run in one
                    // transaction. The return value counts deleted entities; the deleted links are
                    // only logged. Failures are wrapped in ALTERR_DEDUP_DB_031.
                    int affectedRecords = PrepareSql("DELETE FROM AffectedEntity WHERE BlackBlockId IN (SELECT BlackBlockId FROM BlackBlock WHERE GoodRdfId IS NOT NULL)").ExecuteNonQuery();
                    int entities = PrepareSql("DELETE FROM Entity WHERE EntityId NOT IN (SELECT EntityId FROM AffectedEntity)").ExecuteNonQuery();
                    transaction.Commit();

                    Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Removed {0} Entities from BlockBlack db and {1} versions.", entities, affectedRecords));
                    return entities;
                }
            }
            catch (Exception e)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to remove affected Entities");
                throw new Exception("ALTERR_DEDUP_DB_031", e);
            }
        }

        /// <summary>
        /// A virtual machine identifier is rebuilt from only ClusterId and VmId, with a null first
        /// argument, so the key depends on those two alone; other entity types are encoded as
        /// given. The v2-to-v3 migration uses the same null-first-argument form, so migrated rows
        /// match later lookups.
        /// </summary>
        private string EncodeEntity(EntityIdentifier entity)
        {
            var multiEntity = entity as VirtualMachineIdentifier;
            return multiEntity != null
                ? PropertyEncoder.Encode(new VirtualMachineIdentifier(null, multiEntity.ClusterId, multiEntity.VmId))
                : PropertyEncoder.Encode(entity);
        }

        protected override uint GetSchemaVersion()
        {
            return CurrentVersion;
        }

        /// <summary>
        /// BlackBlockId is the row key that AffectedEntity refers to. The good columns are
        /// nullable. Because a comparison with NULL does not fail a CHECK, rows without a good
        /// location pass NonSimilarBlock.
        /// </summary>
        static readonly DatabaseSchemaItem BlackBlockTableSchemaV2 = new DatabaseSchemaItem("BlackBlock", "BlackBlock",
            DatabaseSchemaItemType.Table,
            "CREATE TABLE BlackBlock ( "
            + "BlackBlockId INTEGER NOT NULL, "
            + "RdfId INTEGER NOT NULL, "
            + "RdfOffset INTEGER NOT NULL, "
            + "PlainChecksum1 INTEGER NOT NULL, "
            + "PlainChecksum2 INTEGER NOT NULL, "
            + "GoodRdfId INTEGER, "
            + "GoodRdfOffset INTEGER, "
            + "PRIMARY KEY (BlackBlockId), "
            + "CONSTRAINT NonSimilarBlock CHECK (RdfId != GoodRdfId OR RdfOffset != GoodRdfOffset))"
            );

        /// <summary>
        /// This uniqueness is what makes INSERT OR IGNORE skip duplicates, and it is the key
        /// InsertAffectedEntity looks blocks up by.
        /// </summary>
        static readonly DatabaseSchemaItem BlackBlockIndexSchemaV2 = new DatabaseSchemaItem("IDX_BlackBlockUnique", "BlackBlock",
            DatabaseSchemaItemType.Index,
            "CREATE UNIQUE INDEX IDX_BlackBlockUnique ON BlackBlock (PlainChecksum1, PlainChecksum2, RdfId, RdfOffset)");

        /// <summary>
        /// The primary key allows one row per block and entity pair, which is why INSERT OR REPLACE
        /// overwrites LastUsed rather than adding a row.
        /// </summary>
        static readonly DatabaseSchemaItem AffectedEntityTableSchemaV3 = new DatabaseSchemaItem("AffectedEntity", "AffectedEntity",
            DatabaseSchemaItemType.Table,
            "CREATE TABLE AffectedEntity (" +
            "EntityID INTEGER NOT NULL, " +
            "BlackBlockId INTEGER NOT NULL, " +
            "LastUsed INTEGER, " +
            "PRIMARY KEY (BlackBlockId, EntityID))");

        /// <summary>
        /// EntityID aliases the rowid. EntityIdentifier is unique and compared case-insensitively
        /// because of COLLATE NOCASE.
        /// </summary>
        static readonly DatabaseSchemaItem EntityTableSchemaV3 = new DatabaseSchemaItem("Entity", "Entity",
            DatabaseSchemaItemType.Table,
            "CREATE TABLE Entity ( " +
            "EntityID INTEGER PRIMARY KEY NOT NULL, " +
            "EntityIdentifier TEXT UNIQUE COLLATE NOCASE)");

        /// <summary>
        /// These four items make up the version 3 schema.
        /// </summary>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            return new[]
            {
                BlackBlockTableSchemaV2,
                BlackBlockIndexSchemaV2,
                AffectedEntityTableSchemaV3,
                EntityTableSchemaV3
            };
        }

        /// <summary>
        /// Each step increments previousVersion and falls through to the next check, so a version 1
        /// database goes 1→2→3 in one call. Any other starting version ends at the final check and
        /// throws.
        /// </summary>
        protected override void UpgradeSchema(uint previousVersion)
        {
            if (previousVersion == 1) // upgrading to version 2
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Upgrading database from version {0} to {1}", previousVersion, previousVersion + 1));
                // choose rename and copy approach, altering a table using SQLite is not supported like with standard SQL such as MySQL

                using (var transaction = StartTransaction())
                {
                    // Renames the old table, then creates the new one and copies rows with SELECT
                    // *. The copy is by column position, so the old columns must line up with the
                    // new definition.
                    PrepareSql("ALTER TABLE BlackBlock RENAME TO BlackBlock1").ExecuteNonQuery();
                    PrepareSql("DROP INDEX IDX_PlainChecksum").ExecuteNonQuery();
                    CreateSchemaItem(BlackBlockTableSchemaV2);
                    PrepareSql("INSERT INTO BlackBlock SELECT * FROM BlackBlock1").ExecuteNonQuery();
                    CreateSchemaItem(BlackBlockIndexSchemaV2);
                    PrepareSql("DROP TABLE BlackBlock1").ExecuteNonQuery();
                    transaction.Commit();
                }

                // VACUUM runs after the commit because SQLite cannot vacuum inside a transaction.
                PrepareSql("VACUUM").ExecuteNonQuery();
                ResetCommandCache();

                previousVersion++;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}", previousVersion));
            }

            if (previousVersion == 2)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Upgrading database from version {0} to {1}", previousVersion, previousVersion + 1));

                using (var transaction = StartTransaction())
                {
                    CreateSchemaItem(AffectedEntityTableSchemaV3);
                    // AffectedVm rows are copied by position, so their old internal VM ids become
                    // EntityID values.
                    PrepareSql("INSERT INTO AffectedEntity SELECT * FROM AffectedVm").ExecuteNonQuery();
                    PrepareSql("DROP TABLE AffectedVm").ExecuteNonQuery();

                    CreateSchemaItem(EntityTableSchemaV3);

                    // Migrate old VMIDs to new Entity IDs
                    foreach (var vm in GetVms())
                    {
                        var encodedEntity = PropertyEncoder.Encode(vm.Item2);
                        PrepareSql("INSERT INTO Entity VALUES (@entityId, @entityIdentifier)", 
                            new SqlParameter("@entityId", DbType.Int32, vm.Item1),
                            new SqlParameter("@entityIdentifier", DbType.String, encodedEntity)).ExecuteNonQuery();
                    }

                    PrepareSql("DROP TABLE Vm").ExecuteNonQuery();

                    transaction.Commit();
                }

                PrepareSql("VACUUM").ExecuteNonQuery();
                ResetCommandCache();

                previousVersion++;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Database version now is {0}", previousVersion));
            }

            // A starting version that no step handled, such as 0 or one newer than CurrentVersion,
            // ends here.
            if (previousVersion != CurrentVersion)
            {
                throw new NotSupportedException(string.Format("Upgrade from version {0} is not supported yet", previousVersion));
            }
        }

        /// <summary>
        /// Lazily yields (InternalVmId, identifier) pairs from the legacy Vm table, so it works
        /// only before the upgrade drops that table.
        /// </summary>
        private IEnumerable<LannotoTuple<long, VirtualMachineIdentifier>> GetVms()
        {
            SQLiteCommand cmd = PrepareSql("SELECT * FROM Vm ORDER BY InternalVmId");

            using (var reader = cmd.ExecuteReader())
            {
                int internalVmId = reader.GetOrdinal("InternalVmId");
                int clusterId = reader.GetOrdinal("ClusterId");
                int vmId = reader.GetOrdinal("VmId");

                while (reader.Read())
                {
                    yield return new LannotoTuple<long, VirtualMachineIdentifier>(reader.GetInt64(internalVmId), new VirtualMachineIdentifier(null, reader.GetString(clusterId), reader.GetString(vmId)));
                }
            }
        }
    }
}
