/*
 * Keeps a SQLite index of the blocks stored in one PPF and of the entities that reference each
 * block. A block is keyed by its 16-byte plaintext checksum, split into two 64-bit integers, plus
 * a serialized block address. BlockIndex lists known blocks, BlockReference pairs blocks with
 * integer entity ids, and EntityIdentifierTable maps encoded entity identifiers to those ids.
 * Linking first resolves or creates the entity id, then writes index and reference rows in a
 * transaction. Unlinking removes only reference rows, and the unreferenced-block methods count or
 * delete BlockIndex rows that no reference and, with a blacklist database attached, no matching
 * BlackBlock row for this PPFId keeps alive.
 */
namespace Lannoto.Store.Databases
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Text;
    using Lannoto.Common.Core;
    using Lannoto.Common.DataTransfer.Core;
    using Lannoto.Common.ThinDB;
    using Lannoto.Common.Tracing;
    using Lannoto.Store.Contracts;
    using Lannoto.Store.Contracts.Blocks;
    using Lannoto.Store.Databases.Blocks;
    using Lannoto.Store.Utils;

    /// <summary>
    ///     Object immutable link between an Entity and the data it uses.
    ///     Used to determine blocks changes and all needed info for reconstruction (update).
    /// </summary>
    /// <seealso cref="IDisposable" />
    public class LinkMaster : Database
    {
        /// <summary>
        ///     Device identifier.
        /// </summary>
        public const string KeyPPFId = "PPFId";

        /// <summary>
        ///     Gets the PPF identifier.
        /// </summary>
        /// <value>
        ///     The PPF identifier.
        /// </value>
        /// <exception cref="System.FormatException"></exception>
        public int PPFId
        {
            // Parsed on every read from the string stored under KeyPPFId, so a value that is not a
            // decimal integer makes int.Parse throw. GetOrderedBlocks and RemoveUnreferencedBlocks
            // read it once per returned row.
            get { return int.Parse(this[KeyPPFId], CultureInfo.InvariantCulture); }
            // Written as invariant-culture text so the getter can parse it back, e.g. 42 is stored
            // as "42".
            set { SetStringToKvp(KeyPPFId, value.ToString(CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="LinkMaster" /> class.
        /// </summary>
        /// <param name="path">The path to the SQLite file to open.</param>
        public LinkMaster(string path)
            : base(path)
        {
        }

        /// <summary>
        ///     Gets the current schema version of the database.
        /// </summary>
        /// <returns>
        ///     The current version of the database schema. Usually retrieved from a resource or
        ///     constant that is changed after making schema changes.
        /// </returns>
        protected override uint GetSchemaVersion()
        {
            // The version is a constant, so the table definitions in GetSchemaItems are the
            // version-1 layout.
            return 1;
        }

        /// <summary>
        ///     Inserts the block into the database with the given entity id.
        /// </summary>
        /// <param name="block">The block to add.</param>
        /// <param name="entityID">The entity identifier.</param>
        public void InsertBlock(BlockShared block, long entityID)
        {
            // The cast throws InvalidCastException for any location that is not a
            // PPFBlockLocation, since the address is taken from that type.
            var location = (PPFBlockLocation) block.Location;
            // The checksum is split into two 64-bit halves to fit SQLite INTEGER columns;
            // MergeChecksum rebuilds the bytes when reading.
            var checksum = Converter.SplitChecksum(block.PlaintextChecksum);

            // OR IGNORE keeps an existing BlockIndex row with the same checksum pair and address,
            // its primary key, instead of failing. This lets one block be linked to many entities.
            PrepareSql(
                "INSERT OR IGNORE INTO BlockIndex (PlaintextChecksum1, PlaintextChecksum2, BlockAddress) VALUES (@P1, @P2, @P3)",
                new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                new SqlParameter("@P3", DbType.Binary, BlockAddressSerializer.Serialize(location.Address))
                ).ExecuteNonQuery();

            // The reference row comes after the index row. OR IGNORE makes linking the same block
            // to the same entity twice a no-op, because all four columns form the primary key.
            PrepareSql(
                "INSERT OR IGNORE INTO BlockReference (BlockAddress, PlaintextChecksum1, PlaintextChecksum2, EntityID) " +
                "VALUES (@BA, @P1, @P2, @E)",
                new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(location.Address)),
                new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                new SqlParameter("@E", DbType.Int64, entityID)).ExecuteNonQuery();
        }

        /// <summary>
        /// Forwards the shared part of the block info, so both overloads write the same rows.
        /// </summary>
        public void InsertBlock(BlockInfo block, long entityID)
        {
            InsertBlock(block.SharedBlock, entityID);
        }

        /// <summary>
        ///     Inserts unlinked blocks.
        /// </summary>
        /// <param name="blocks">The blocks identifier.</param>
        public void InsertUnlinkedBlocks(System.Collections.Generic.IEnumerable<BlockShared> blocks)
        {
            // Builds a single multi-row INSERT. Unlike InsertBlock there is no OR IGNORE, so a
            // block already present in BlockIndex violates the primary key and the whole statement
            // fails.
            StringBuilder insterSqlBuilder =
                new StringBuilder(
                    "INSERT INTO BlockIndex (PlaintextChecksum1, PlaintextChecksum2, BlockAddress) VALUES ");

            // Numbers each block's parameters and shows whether any block was seen.
            int counter = 0;

            System.Collections.Generic.List<SQLiteParameter> insertParameters =
                new System.Collections.Generic.List<SQLiteParameter>();

            // For two blocks the text becomes "... VALUES (@C1_0,@C2_0,@A_0),(@C1_1,@C2_1,@A_1)",
            // with three parameters added per block in the same order.
            foreach (BlockShared block in blocks)
            {
                var location = (PPFBlockLocation) block.Location;
                Tuple<long, long> checksum = Converter.SplitChecksum(block.PlaintextChecksum);

                SqlParameter checksum1Param = new SqlParameter(string.Format("@C1_{0}", counter), DbType.Int64,
                    checksum.Item1);
                SqlParameter checksum2Param = new SqlParameter(string.Format("@C2_{0}", counter), DbType.Int64,
                    checksum.Item2);
                SqlParameter addressParam = new SqlParameter(string.Format("@A_{0}", counter), DbType.Binary,
                    BlockAddressSerializer.Serialize(location.Address));

                if (counter > 0)
                {
                    //Add the coma only for subsequent values
                    insterSqlBuilder.Append(',');
                }

                insterSqlBuilder.Append('(')
                    .Append(checksum1Param.Parameter.ParameterName).Append(',')
                    .Append(checksum2Param.Parameter.ParameterName).Append(',')
                    .Append(addressParam.Parameter.ParameterName).Append(')');

                insertParameters.Add(checksum1Param);
                insertParameters.Add(checksum2Param);
                insertParameters.Add(addressParam);

                counter++;
            }

            // With no blocks the statement would end in "VALUES " with nothing after it, so
            // nothing is executed.
            if (counter == 0)
            {
                return;
            }

            // The command is created from the built text and the collected parameters, then
            // disposed after its single execution.
            using (var command = CreateCommand(insterSqlBuilder.ToString(), insertParameters))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes only this entity's reference to the block. The BlockIndex row stays, so
        /// RemoveUnreferencedBlocks can later collect the block once no reference is left. Any
        /// failure is wrapped in StoreDatabaseException.
        /// </summary>
        internal void DeleteBlockReference(BlockInfo block, long blinkMasterIdentifier)
        {
            var location = (PPFBlockLocation) block.SharedBlock.Location;
            var checksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

            try
            {
                PrepareSql(
                    "DELETE FROM BlockReference " +
                    "WHERE    PlaintextChecksum1 = @P1 " +
                    "    AND PlaintextChecksum2 = @P2 " +
                    "    AND BlockAddress = @BA " +
                    "    AND EntityId = @BI",
                    new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(location.Address)),
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                    new SqlParameter("@BI", DbType.Int64, blinkMasterIdentifier)).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new StoreDatabaseException("FailedToDeleteLinkMasterBlock", e);
            }
        }

        /// <summary>
        /// Deletes the block's reference rows for every entity at once, because no EntityId is
        /// filtered. The BlockIndex row is not touched, so the block becomes unreferenced rather
        /// than removed.
        /// </summary>
        public void DeleteBlock(byte[] plaintextChecksum, BlockAddress blockAddress)
        {
            try
            {
                // The split is inside the try, so a failure from SplitChecksum is also reported as
                // StoreDatabaseException.
                var checksum = Converter.SplitChecksum(plaintextChecksum);

                PrepareSql(
                    "DELETE FROM BlockReference " +
                    "WHERE PlaintextChecksum1 = @P1 " +
                    "  AND PlaintextChecksum2 = @P2 " +
                    "  AND BlockAddress = @BA ",
                    new SqlParameter("@BA", DbType.Binary, BlockAddressSerializer.Serialize(blockAddress)),
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2)).ExecuteNonQuery();
            }
            catch (Exception e)
            {
                throw new StoreDatabaseException("FailedToDeleteLinkMasterBlock", e);
            }
        }

        /// <summary>
        /// Starts at offset 0, so every BlockIndex row is returned in checksum order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<BlockShared> GetAllBlocks()
        {
            return GetOrderedBlocks(0);
        }

        public System.Collections.Generic.IEnumerable<BlockShared> GetOrderedBlocks(long startBlock = 0)
        {
            // Sorting by both checksum halves gives a stable order for offset paging. In SQLite,
            // LIMIT -1 means no limit, so only OFFSET applies: startBlock 100 skips the first 100
            // rows and returns the rest.
            string commandText =
                "SELECT PlaintextChecksum1, PlaintextChecksum2, BlockAddress " +
                "FROM BlockIndex " +
                "ORDER BY PlaintextChecksum1, PlaintextChecksum2 " +
                "LIMIT -1 OFFSET @O";

            // This is an iterator, so the query runs only when enumeration starts. The reader
            // stays open until enumeration ends or the enumerator is disposed.
            SQLiteCommand cmd = PrepareSql(commandText, new SqlParameter("@O", DbType.Int64, startBlock));

            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // One merged array is shared by the block and its location, so both report the
                    // same checksum bytes.
                    byte[] plaintextChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
                    // BlockIndex has no PPF column, so each location takes its PPFId from this
                    // database's own stored key.
                    yield return new BlockShared()
                    {
                        PlaintextChecksum = plaintextChecksum,
                        Location = new PPFBlockLocation
                        {
                            Address =
                                BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(2)),
                            PPFId = this.PPFId,
                            PlaintextChecksum = plaintextChecksum
                        }
                    };
                }
            }
        }

        public long GetNumberOfBlocks()
        {
            try
            {
                // COUNT(*) returns one row even for an empty table, so it yields 0 there. The null
                // and DBNull check and the final return 0 are fallbacks.
                var result =
                    PrepareSql("SELECT COUNT(*) " +
                               "FROM BlockIndex")
                        .ExecuteScalar();

                if ((result != null) && (result != DBNull.Value))
                {
                    return Convert.ToInt32(result);
                }
            }
            catch (Exception e)
            {

                // The failure is logged as fatal before being wrapped, so the original exception
                // is traced even if the caller handles the wrapper.
                Tracer.Fatal("Failed to get number of blocks from LinkMaster", e, this, "GetNumberOfBlocks");

                throw new StoreDatabaseException("FailedToGetLinkMasterBlock", e);
            }
            return 0;
        }

        public bool BlockExists(PPFBlockLocation blockLocation)
        {
            // A missing checksum, or one that is not 16 bytes, is reported as absent rather than
            // passed to SplitChecksum, which expects two 8-byte halves.
            if ((blockLocation.PlaintextChecksum == null) ||
                (blockLocation.PlaintextChecksum.Length != 16))
            {
                return false;
            }

            Tuple<long, long> checksum = Converter.SplitChecksum(blockLocation.PlaintextChecksum);

            // Matches the full BlockIndex primary key. SELECT 1 only needs one row to exist.
            using (SQLiteDataReader reader =
                PrepareSql("SELECT 1 FROM BlockIndex " +
                           "WHERE " +
                           "PlaintextChecksum1 = @P1 AND " +
                           "PlaintextChecksum2 = @P2 AND " +
                           "BlockAddress = @BA",
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                    new SqlParameter("@BA", DbType.Binary,
                        BlockAddressSerializer.Serialize(blockLocation.Address))
                ).ExecuteReader())
            {
                // Read returns true exactly when a matching row exists.
                return reader.Read();
            }
        }

        /// <summary>
        /// Same check as BlockExists, but against BlockReference with the entity id added, so it
        /// tests one specific block-entity link.
        /// </summary>
        public bool BlockEntityLinkExists(PPFBlockLocation blockLocation, long entityId)
        {
            if ((blockLocation.PlaintextChecksum == null) ||
                (blockLocation.PlaintextChecksum.Length != 16))
            {
                return false;
            }

            Tuple<long, long> checksum = Converter.SplitChecksum(blockLocation.PlaintextChecksum);

            using (SQLiteDataReader reader =
                PrepareSql("SELECT 1 FROM BlockReference " +
                           "WHERE " +
                           "PlaintextChecksum1 = @P1 AND " +
                           "PlaintextChecksum2 = @P2 AND " +
                           "BlockAddress = @BA AND " +
                           "EntityId = @EI",
                    new SqlParameter("@P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("@P2", DbType.Int64, checksum.Item2),
                    new SqlParameter("@BA", DbType.Binary,
                        BlockAddressSerializer.Serialize(blockLocation.Address)),
                    new SqlParameter("@EI", DbType.Int64, entityId)
                ).ExecuteReader())
            {
                return reader.Read();
            }
        }

        /// <summary>
        /// Plain INSERT: EntityIdentifier is UNIQUE with NOCASE collation, so inserting an
        /// identifier that already exists, even with a different case, fails.
        /// GetOrCreateEntityIdentifier looks it up first.
        /// </summary>
        internal long InsertEntity(EntityIdentifier entityIdentifier)
        {
            SQLiteCommand command = PrepareSql(
                "INSERT INTO EntityIdentifierTable (EntityIdentifier) VALUES (@EI)",
                new SqlParameter("@EI", DbType.String, PropertyEncoder.Encode(entityIdentifier)));

            int result = command.ExecuteNonQuery();
            // One new row is the only acceptable outcome. Any other count is reported with the
            // number actually affected.
            if (result != 1)
            {
                throw new InvalidOperationException(string.Format("INSERT affected {0} rows instead of 1", result));
            }
            // EntityId is declared INTEGER PRIMARY KEY, which SQLite treats as the rowid, so the
            // last inserted rowid on this connection is the new entity id.
            return command.Connection.LastInsertRowId;
        }

        /// <summary>
        /// Returns the integer ids of every entity referencing the block. Because this is an
        /// iterator, the split, the cast and the wrapped PrepareSql call run only when enumeration
        /// starts.
        /// </summary>
        public System.Collections.Generic.IEnumerable<long> GetEntityIdentifier(BlockShared block)
        {
            Tuple<long, long> checksum = Converter.SplitChecksum(block.PlaintextChecksum);
            PPFBlockLocation bl = (PPFBlockLocation) block.Location;
            SQLiteCommand command;
            try
            {
                command =
                    PrepareSql("SELECT EntityId " +
                               "FROM BlockReference " +
                               "WHERE PlaintextChecksum1 = @P1 " +
                               "AND PlaintextChecksum2 = @P2 " +
                               "AND BlockAddress = @P0 ",
                        new SqlParameter("@P0", DbType.Binary, BlockAddressSerializer.Serialize(bl.Address)),
                        new SqlParameter("P1", DbType.Int64, checksum.Item1),
                        new SqlParameter("P2", DbType.Int64, checksum.Item2));
            }
            catch (Exception e)
            {
                throw new StoreDatabaseException("FailedToGetEntityIdentifier", e);
            }

            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return reader.GetInt64(0);
                }
            }
        }

        /// <summary>
        /// Joins reference rows to the entity table so callers get decoded identifiers instead of
        /// integer ids. The address comes straight from the BlockBlack rather than from a location.
        /// </summary>
        public System.Collections.Generic.IEnumerable<EntityIdentifier> GetEntitiesForBlock(BlockBlack block)
        {
            var checksum = Converter.SplitChecksum(block.PlaintextChecksum);
            SQLiteCommand command =
                PrepareSql("SELECT EntityIdentifier " +
                           "FROM EntityIdentifierTable " +
                           "INNER JOIN BlockReference " +
                           "  ON BlockReference.EntityId = EntityIdentifierTable.EntityId " +
                           "WHERE PlaintextChecksum1 = @P1 " +
                           "AND PlaintextChecksum2 = @P2 " +
                           "AND BlockAddress = @P0 ",
                    new SqlParameter("@P0", DbType.Binary, BlockAddressSerializer.Serialize(block.BlockAddress)),
                    new SqlParameter("P1", DbType.Int64, checksum.Item1),
                    new SqlParameter("P2", DbType.Int64, checksum.Item2));
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The stored text is what PropertyEncoder.Encode produced on insert, decoded
                    // back into an identifier.
                    yield return EntityIdentifier.DecodeFromProperties<EntityIdentifier>(reader.GetString(0));
                }
            }
        }

        /// <summary>
        /// Gets all entities in the LinkMaster
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<EntityIdentifier> GetAllEntities()
        {
            // Lists every entity row, including entities whose references were all removed,
            // because no method here deletes from EntityIdentifierTable.
            var command =
                PrepareSql("SELECT EntityIdentifier " +
                           "FROM EntityIdentifierTable");
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    yield return EntityIdentifier.DecodeFromProperties<EntityIdentifier>(reader.GetString(0));
                }
            }
        }

        /// <summary>
        /// Maps an integer id from BlockReference back to the entity it stands for.
        /// </summary>
        internal EntityIdentifier GetEntity(long linkMasterEntityId)
        {
            try
            {
                using (SQLiteDataReader reader =
                    PrepareSql("SELECT EntityIdentifier " +
                               "FROM EntityIdentifierTable " +
                               "WHERE EntityId = @P0 ",
                        new SqlParameter("@P0", DbType.Int64, linkMasterEntityId))
                        .ExecuteReader())
                {
                    // An unknown id throws inside the try. The outer catch then wraps that
                    // StoreDatabaseException in another one with the same message.
                    if (reader.Read())
                    {
                        return EntityIdentifier.DecodeFromProperties<EntityIdentifier>(reader.GetString(0));
                    }
                    throw new StoreDatabaseException("FailedToGetEntity");
                }
            }
            catch (Exception e)
            {
                throw new StoreDatabaseException("FailedToGetEntity", e);
            }
        }

        /// <summary>
        ///     Gets the stored identifier for an entity.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public long? GetBackupEntityIdentifier(EntityIdentifier entity)
        {
            try
            {
                // ExecuteScalar gives null when no row matches, so an unknown entity yields a null
                // long?. NOCASE collation makes identifiers that differ only in letter case match
                // the same row.
                return (long?) PrepareSql("SELECT EntityID " +
                                          "FROM EntityIdentifierTable WHERE EntityIdentifier = @P0",
                        new SqlParameter("@P0", DbType.String, PropertyEncoder.Encode(entity)))
                    .ExecuteScalar();
            }
            catch (Exception e)
            {
                // Shouldn't happen.
                throw new StoreDatabaseException("FailedToGetEntityType", e);
            }
        }

        /// <summary>
        ///     Gets the entity identifier.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns></returns>
        public long? GetOrCreateEntityIdentifier(EntityIdentifier entity)
        {
            // Stays null unless the lookup finds the entity or the insert creates it.
            long? entityId = null;
            // The lookup and the possible insert share one transaction, so both are committed
            // together at the end.
            using (var uow = StartTransaction())
            {
                try
                {
                    try
                    {
                        using (SQLiteDataReader reader =
                            PrepareSql("SELECT EntityId " +
                                       "FROM EntityIdentifierTable " +
                                       "WHERE EntityIdentifier = @P0",
                                    new SqlParameter("@P0", DbType.String, PropertyEncoder.Encode(entity)))
                                .ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                entityId = reader.GetInt64(0);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new StoreDatabaseException("FailedToGetEntityType", e);
                    }

                    // Inserts only when the lookup found no row, so repeated calls return the same
                    // id.
                    if (!entityId.HasValue)
                    {
                        entityId = InsertEntity(entity);
                        Tracer.Info(string.Format("EntityId does not exist, created {0}", entityId), this,
                            "GetOrCreateEntityIdentifier");
                    }

                    // If anything above throws, Commit is skipped and the transaction is disposed
                    // uncommitted.
                    uow.Commit();
                }
                catch (Exception e)
                {
                    // Errors from the lookup are already StoreDatabaseExceptions and get wrapped a
                    // second time here.
                    Tracer.Fatal("Failed to insert Entity Identifier", entity, e, this, "GetOrCreateEntityIdentifier");

                    throw new StoreDatabaseException("FailedToInsertEntityInLinkMaster", e);
                }
            }

            return entityId;
        }

        /// <summary>
        ///     Links the blocks to the entity, creating the entity identifier when it does not exist yet.
        /// </summary>
        /// <param name="linkedBlocks">The blocks to link.</param>
        /// <param name="linkSoloEntityIdentifier">The entity the blocks belong to.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public void LinkBlocksToEntity(System.Collections.Generic.IEnumerable<BlockInfo> linkedBlocks,
            EntityIdentifier linkSoloEntityIdentifier, System.Threading.CancellationToken cancellationToken)
        {
            // The entity id is resolved and committed in its own transaction before linking
            // starts, separate from the link transaction below.
            long? entityId = GetOrCreateEntityIdentifier(linkSoloEntityIdentifier);

            // A null here would mean the get-or-create step neither found nor created the entity.
            if (!entityId.HasValue)
            {
                throw new StoreDatabaseException("FailedToGetEntityIdentifier");
            }

            using (var uow = StartTransaction())
            {
                // Tracks the block being processed so the fatal log can name it. It starts as an
                // empty BlockInfo, which is what gets logged if the failure comes before the first
                // block.
                var currentBlock = new BlockInfo();
                try
                {
                    long linkedBlockCount = 0;

                    foreach (BlockInfo block in linkedBlocks)
                    {
                        // Checked before each block. A cancellation exits through the catch
                        // without reaching Commit, so links written earlier in this call are left
                        // uncommitted.
                        cancellationToken.ThrowIfCancellationRequested();

                        currentBlock = block;
                        // Insert all blocks assigned to destination.
                        InsertBlock(block, entityId.Value);
                        linkedBlockCount++;
                    }

                    Tracer.Info(string.Format("Number of linked blocks: {0}", linkedBlockCount), this,
                        "LinkBlocksToEntity");

                    uow.Commit();
                }
                catch (Exception e)
                {
                    Tracer.Fatal(string.Format("Failed to link Block to entity with identifier {0}", entityId),
                        currentBlock, e, this, "LinkBlocksToEntity");
                    // Rethrown unchanged, with its original type and stack, unlike the wrapping
                    // done in the single-row methods.
                    throw;
                }
            }
        }

        /// <summary>
        /// Single-block variant with no transaction or cancellation check of its own. Only the
        /// entity lookup or creation runs in a transaction.
        /// </summary>
        public void LinkBlockToEntity(BlockInfo linkedBlocks,
            EntityIdentifier entity)
        {
            long? entityId = GetOrCreateEntityIdentifier(entity);

            if (!entityId.HasValue)
            {
                throw new StoreDatabaseException("FailedToGetEntityIdentifier");
            }

            InsertBlock(linkedBlocks, entityId.Value);
        }

        public void UnlinkEntityBlocks(System.Collections.Generic.IEnumerable<BlockInfo> unlinkedBlocks,
            EntityIdentifier linkSoloEntityIdentifier,
            System.Threading.CancellationToken cancelToken)
        {
            // Uses lookup only: an unknown entity has nothing to unlink and is treated as an error
            // here, whereas UnlinkAllEntityBlocks returns quietly.
            long? entityId = GetBackupEntityIdentifier(linkSoloEntityIdentifier);

            if (!entityId.HasValue)
            {
                throw new StoreDatabaseException("EntityIdentifierDoesNotExist");
            }

            using (var uow = StartTransaction())
            {
                var currentBlock = new BlockInfo();
                try
                {
                    long unlinkedBlockCount = 0;
                    foreach (var block in unlinkedBlocks)
                    {
                        cancelToken.ThrowIfCancellationRequested();
                        currentBlock = block;
                        // Only the reference row is removed; the block stays in BlockIndex until
                        // the unreferenced-block cleanup deletes it.
                        DeleteBlockReference(block, entityId.Value);
                        unlinkedBlockCount++;
                    }

                    Tracer.Info(string.Format("Number of unlinked blocks: {0}", unlinkedBlockCount), this,
                        "UnlinkEntityBlocks");
                    uow.Commit();
                }
                catch (Exception e)
                {
                    Tracer.Fatal(string.Format("Failed to unlink Block from entity {0}", entityId),
                        currentBlock, e, this, "UnlinkEntityBlocks");
                    throw;
                }
            }
        }

        public void UnlinkAllEntityBlocks(EntityIdentifier linkSoloEntityIdentifier)
        {
            // A plain lookup, so unlinking never creates an entity row.
            long? entityId = GetBackupEntityIdentifier(linkSoloEntityIdentifier);

            if (!entityId.HasValue)
            {
                Tracer.Info("The entity identifier was not found. No need to unlink blocks.",
                    linkSoloEntityIdentifier, this, "UnlinkAllEntityBlocks");
                return;
            }

            Tracer.Info(string.Format("Entity with id {0} found, unlinking all the blocks the entity references",
                entityId), this, "UnlinkAllEntityBlocks");

            // One statement removes every reference held by the entity and returns the number
            // deleted. The entity row itself is kept.
            int numberOfUnlinkedBlocks = PrepareSql("DELETE FROM BlockReference WHERE EntityId = @BI",
                    new SqlParameter("@BI", DbType.Int64, entityId))
                .ExecuteNonQuery();

            Tracer.Info(string.Format("Number of unreferenced blocks was {0}", numberOfUnlinkedBlocks), this,
                "UnlinkAllEntityBlocks");
        }

        public long GetUnreferencedBlockCount(string blacklistPath)
        {
            // AttachDatabase is called even for an empty path. hasBlacklist then decides whether
            // the BlackBlock table is joined and filtered.
            using (AttachDatabase(blacklistPath, "BlackList"))
            {
                bool hasBlacklist = !string.IsNullOrEmpty(blacklistPath);

                // A left join followed by IS NULL keeps only index rows with no reference. For
                // example, a block linked to no entity yields a null BlockReference row and is
                // counted.
                var queryBuilder = new StringBuilder(
                    "SELECT COUNT(*) " +
                    "FROM BlockIndex " +
                    "LEFT OUTER JOIN BlockReference " +
                    "ON (BlockIndex.PlaintextChecksum1 = BlockReference.PlaintextChecksum1 " +
                    "AND BlockIndex.PlaintextChecksum2 = BlockReference.PlaintextChecksum2 " +
                    "AND BlockIndex.BlockAddress = BlockReference.BlockAddress) ");

                if (hasBlacklist)
                {
                    // Excludes blocks listed in the attached BlackBlock table as the good copy for
                    // this PPF. PPFId is written into the SQL as invariant integer text, e.g. "AND
                    // GoodPPFId = 7) ".
                    queryBuilder.Append(
                        "LEFT OUTER JOIN BlackBlock " +
                        "ON (BlockIndex.PlaintextChecksum1 = BlackBlock.PlainChecksum1 " +
                        "AND BlockIndex.PlaintextChecksum2 = BlackBlock.PlainChecksum2 " +
                        "AND BlockIndex.BlockAddress = BlackBlock.GoodBlockAddress " +
                        FormattableString.Invariant($"AND GoodPPFId = {PPFId}) "));
                }

                // The BlockReference key column is NOT NULL in its table, so a null here can only
                // come from a missing join match.
                queryBuilder.Append("WHERE BlockReference.PlaintextChecksum1 IS NULL ");

                if (hasBlacklist)
                {
                    // Likewise, a null BlackBlockId means no blacklist row matched this block.
                    queryBuilder.Append("AND BlackBlock.BlackBlockId IS NULL ");
                }

                using (SQLiteCommand cmd = CreateCommand(queryBuilder.ToString()))
                {
                    // SQLite returns COUNT(*) as a 64-bit integer, so it unboxes directly to long.
                    var count = (long)cmd.ExecuteScalar();

                    Tracer.Debug(string.Format("Unreferenced block count: {0}", count), this,
                        "GetUnreferencedBlockCount");

                    return count;
                }
            }
        }

        /// <summary>
        /// An iterator: the attach, the delete and the final log run only when the result is
        /// enumerated, and nothing is removed if it never is.
        /// </summary>
        public System.Collections.Generic.IEnumerable<BlockShared> RemoveUnreferencedBlocks(string blacklistPath)
        {
            using (AttachDatabase(blacklistPath, "BlackList"))
            {
                // Uses NOT EXISTS with the same conditions as the joins in
                // GetUnreferencedBlockCount, so for the same blacklist path the deleted blocks are
                // the ones that method counts.
                StringBuilder cmdBuilder = new StringBuilder(
                    "DELETE FROM BlockIndex " +
                    "WHERE NOT EXISTS (SELECT 1 FROM BlockReference " +
                    "  WHERE BlockIndex.PlaintextChecksum1 = BlockReference.PlaintextChecksum1 " +
                    "    AND BlockIndex.PlaintextChecksum2 = BlockReference.PlaintextChecksum2 " +
                    "    AND BlockIndex.BlockAddress = BlockReference.BlockAddress) ");

                if (!string.IsNullOrEmpty(blacklistPath))
                {
                    // Keeps blocks that the attached blacklist names as the good copy for this
                    // PPFId, as in the count query.
                    cmdBuilder.Append(
                        "AND NOT EXISTS (SELECT 1 FROM BlackBlock " +
                        "WHERE BlockIndex.PlaintextChecksum1 = BlackBlock.PlainChecksum1 " +
                        "AND BlockIndex.PlaintextChecksum2 = BlackBlock.PlainChecksum2 " +
                        "AND BlockIndex.BlockAddress = BlackBlock.GoodBlockAddress " +
                        FormattableString.Invariant($"AND GoodPPFId = {PPFId}) "));
                }

                // RETURNING hands back the key columns of each deleted row, which are turned into
                // BlockShared values below.
                cmdBuilder.Append(
                    "RETURNING PlaintextChecksum1, PlaintextChecksum2, BlockAddress");

                SQLiteCommand cmd = PrepareSql(cmdBuilder.ToString());

                int blockCount = 0;

                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each returned row is rebuilt with the same location fields that
                        // GetOrderedBlocks produces.
                        byte[] plainTextChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));

                        yield return new BlockShared
                        {
                            Location = new PPFBlockLocation
                            {
                                PPFId = PPFId,
                                Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(2)),
                                PlaintextChecksum = plainTextChecksum
                            },
                            PlaintextChecksum = plainTextChecksum
                        };

                        // Counts the yielded blocks only for the log message that follows.
                        blockCount++;
                    }
                }

                // Logged only after the reader is fully consumed; an enumeration stopped early
                // never reaches this line.
                Tracer.Info($"Number of unreferenced blocks was {blockCount}", this, "RemoveUnreferencedBlocks");
            }
        }

        /// <summary>
        ///     Gets the schema items.
        /// </summary>
        /// <returns>The number of items in schema that are automatically upgraded.</returns>
        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // BlockIndex and BlockReference share the checksum-and-address key, and BlockReference
            // adds EntityId so one block can have one row per entity. EntityIdentifierTable
            // compares identifiers case-insensitively.
            return
                new DatabaseSchemaItem[]
                {
                    new DatabaseSchemaItem("BlockIndex", "BlockIndex", DatabaseSchemaItemType.Table,
                        "CREATE TABLE BlockIndex " +
                        "(BlockAddress VARBINARY NOT NULL, " +
                        "PlaintextChecksum1 INTEGER NOT NULL, " +
                        "PlaintextChecksum2 INTEGER NOT NULL, " +
                        "PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, BlockAddress))"),
                    new DatabaseSchemaItem("BlockReference", "BlockReference", DatabaseSchemaItemType.Table,
                        "CREATE TABLE BlockReference " +
                        "(BlockAddress VARBINARY NOT NULL, " +
                        "PlaintextChecksum1 INTEGER NOT NULL, " +
                        "PlaintextChecksum2 INTEGER NOT NULL, " +
                        "EntityId INTEGER NOT NULL, " +
                        "PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, BlockAddress, EntityId))"),
                    new DatabaseSchemaItem("EntityIdentifierTable", "EntityIdentifierTable",
                        DatabaseSchemaItemType.Table,
                        "CREATE TABLE EntityIdentifierTable " +
                        "( EntityId INTEGER PRIMARY KEY NOT NULL, EntityIdentifier TEXT UNIQUE COLLATE NOCASE)")
                };
        }
    }
}
