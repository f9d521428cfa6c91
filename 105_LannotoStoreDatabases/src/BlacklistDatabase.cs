using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Blocks;
using Lannoto.Store.Databases.Blocks;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Databases
{
	/// <summary>
	/// Black List database, holds unhealed bad blocks and references to healing blocks found.
	/// </summary>
	public class BlacklistDatabase : Database
	{
		public const int CurrentVersion = 5;

		/// <summary>
		/// BlackBlockId is an INTEGER PRIMARY KEY, so it is the SQLite rowid and LastInsertRowId
		/// returns it after an insert. The CHECK keeps a block from being recorded as its own
		/// healthy replacement. While GoodPPFId and GoodBlockAddress are NULL the comparison is
		/// NULL, and SQLite lets a NULL CHECK pass, so unhealed rows are accepted.
		/// </summary>
		private const string BlackBlockCreateTableStatementV5 =
				"CREATE TABLE BlackBlock ( " +
				"BlackBlockId INTEGER NOT NULL, " +
				"PPFId INTEGER NOT NULL, " +
				"BlockAddress VARBINARY NOT NULL, " +
				"PlainChecksum1 INTEGER NOT NULL, " +
				"PlainChecksum2 INTEGER NOT NULL, " +
				"GoodPPFId INTEGER, " +
				"GoodBlockAddress VARBINARY, " +
				"PRIMARY KEY (BlackBlockId), " +
				"CONSTRAINT NonSimilarBlock CHECK (PPFId != GoodPPFId OR BlockAddress != GoodBlockAddress))";

		/// <summary>
		/// This unique index is what makes the INSERT OR IGNORE in InsertBlock skip duplicates. The
		/// checksum columns come first so lookups by checksum alone, as in UpdateBlacklist, can
		/// still use the index.
		/// </summary>
		private const string BlackBlockUniqueIndexStatementV5 =
				"CREATE UNIQUE INDEX IDX_BlackBlockUnique ON BlackBlock (" +
				"PlainChecksum1, " +
				"PlainChecksum2, " +
				"PPFId, " +
				"BlockAddress)";

		/// <summary>
		/// The composite key lets one black block affect many entities while keeping each pair only
		/// once, which is what makes the INSERT OR IGNORE in LinkBlackBlockToEntity idempotent.
		/// FirstUsed and LastUsed hold DateTime ticks, and 0 means not yet known.
		/// </summary>
		private const string AffectedEntityCreateTableStatementV5 = "CREATE TABLE AffectedEntity (" +
				"EntityID INTEGER NOT NULL, " +
				"BlackBlockId INTEGER NOT NULL, " +
				"FirstUsed INTEGER NOT NULL DEFAULT(0), " +
				"LastUsed INTEGER NOT NULL DEFAULT(0)," +
				"PRIMARY KEY (BlackBlockId, EntityID))";

		/// <summary>
		/// With COLLATE NOCASE, encoded identifiers that differ only in letter case count as the
		/// same entity, both for UNIQUE and for the lookup in GetEntityId.
		/// </summary>
		private const string EntityCreateTableStatementV5 =
				"CREATE TABLE Entity ( " +
				"EntityID INTEGER PRIMARY KEY NOT NULL, " +
				"EntityIdentifier TEXT UNIQUE COLLATE NOCASE)";

		public BlacklistDatabase(string path) : base(path)
		{
		}

		/// <summary>
		/// Get BlackBlock Id for the specified block.
		/// </summary>
		/// <param name="ppfId">The id of the parity protection file the block originates from</param>
		/// <param name="serializedBlockAddress">Serialized address of the block</param>
		/// <param name="splitChecksum">The checksum of the block as a tuple</param>
		/// <returns>The BlackBlock id of the block when found, null otherwise</returns>
		private long? GetBlackBlock(int ppfId, byte[] serializedBlockAddress, Tuple<long, long> splitChecksum)
		{
			return (long?)PrepareSql(
					"SELECT BlackBlockId FROM BlackBlock WHERE PlainChecksum1 = @P1 AND PlainChecksum2 = @P2 AND PPFId = @PPF AND BlockAddress = @BA ",
					new SqlParameter("@P1", DbType.Int64, splitChecksum.Item1),
					new SqlParameter("@P2", DbType.Int64, splitChecksum.Item2),
					new SqlParameter("@PPF", DbType.Int32, ppfId),
					new SqlParameter("@BA", DbType.Binary, serializedBlockAddress)).ExecuteScalar();
		}

		/// <summary>
		/// Inserts a black block to the BlockBlack database.
		/// </summary>
		/// <param name="ppfId">The parity protection file common id</param>
		/// <param name="blockAddress">The block address within the ppf of the block that is inserted</param>
		/// <param name="plaintextChecksum">The plaintext checksum of the block that is inserted</param>
		/// <returns>The black block row id</returns>
		public long InsertBlock(int ppfId, BlockAddress blockAddress, byte[] plaintextChecksum)
		{
			try
			{
				if (blockAddress == null)
				{
					throw new ArgumentNullException(nameof(blockAddress));
				}

				// Only a 16-byte checksum splits into the two Int64 columns.
				if (plaintextChecksum == null || plaintextChecksum.Length != 16)
				{
					throw new ArgumentException(nameof(plaintextChecksum));
				}

				//The serialized block address of the block entry
				byte[] serializedBlockAddress = BlockAddressSerializer.Serialize(blockAddress);
				// The 16-byte checksum is stored as two 64-bit integer columns. GetBlacklist and
				// GetUnhealedBlocks merge them back.
				Tuple<long, long> splitChecksum = Converter.SplitChecksum(plaintextChecksum);

				SQLiteParameter[] sqlParameters = new SQLiteParameter[]
				{
						new SqlParameter("@PPF", DbType.Int32, ppfId),
						new SqlParameter("@BA", DbType.Binary, serializedBlockAddress),
						new SqlParameter("@P1", DbType.Int64, splitChecksum.Item1),
						new SqlParameter("@P2", DbType.Int64, splitChecksum.Item2)
				};

				//ignore if it's already there
				int affectedRows = PrepareSql(
						"INSERT OR IGNORE INTO BlackBlock (PPFId, BlockAddress, PlainChecksum1, PlainChecksum2) " +
						"VALUES (@PPF, @BA, @P1, @P2)",
						sqlParameters).ExecuteNonQuery();

				// A result of 0 means the unique index ignored a duplicate. A result of 1 with
				// rowid 0 would mean no usable id, so it is treated as an error too.
				if ((affectedRows != 0 && affectedRows != 1) || (affectedRows == 1 && DbConnection.LastInsertRowId == 0))
				{
					throw new InvalidOperationException($"INSERT affected {affectedRows} rows instead of 0 (block already exists) or 1");
				}
				else
				{
					// On the ignored path no new rowid exists, so the existing row is looked up by
					// the same four unique-key values.
					if (affectedRows == 0)
					{
						//block already exists, return that id
						long? blackBlockId = GetBlackBlock(ppfId, serializedBlockAddress, splitChecksum);

						if (!blackBlockId.HasValue)
						{
							//shouldnt happen, ignored indicates exist and if insert succeeds there is a valid lastinsertrowid
							Tracer.Fatal("Failed to insert block to black list, block is ignored in insert, but not found in select", this);
							throw new StoreDatabaseException("ExpectedBadBlockNotFound");
						}

						return blackBlockId.Value;
					}
					else
					{
						return DbConnection.LastInsertRowId;
					}
				}
			}
			catch (StoreDatabaseException)
			{
				// Rethrown as is so the method's own StoreDatabaseException is not wrapped a
				// second time.
				throw;
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to insert block to black list", e, this);
				throw new StoreDatabaseException("FailedInsertingBadBlock", e);
			}
		}

		/// <summary>
		/// Inserts an entity
		/// </summary>
		/// <param name="entity">The entity that belongs to the black block</param>
		/// <returns>The database row id of the entity</returns>
		public long InsertEntity(EntityIdentifier entity)
		{
			if (entity == null)
			{
				throw new ArgumentNullException(nameof(entity));
			}

			try
			{
				//Check if it is already there
				long? entityId = GetEntityId(entity);

				// Looking up first keeps the UNIQUE column from rejecting a second insert of the
				// same identifier.
				if (entityId == null)
				{
					//It is not already there, insert it
					string propertyList = PropertyEncoder.Encode(entity);

					int insertedRows = PrepareSql(
							"INSERT INTO Entity (EntityIdentifier) " +
							"VALUES (@E)",
							new SqlParameter("@E", DbType.String, propertyList)).ExecuteNonQuery();

					if (insertedRows != 1)
					{
						throw new InvalidOperationException($"INSERT into Entity affected {insertedRows} rows instead of 1");
					}

					entityId = DbConnection.LastInsertRowId;
				}

				return entityId.Value;
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to insert affected entity with exception ", e, this);
				throw new StoreDatabaseException("FailedInsertingEntityInBlackList", e);
			}
		}

		/// <summary>
		/// Update an existing black block to point to the provided good block.
		/// </summary>
		/// <param name="plaintextChecksum">The plaintext checksum of the block to update</param>
		/// <param name="goodPPFId">The PPF id of the good block</param>
		/// <param name="goodBlockAddress">The address of the good black block</param>
		public void UpdateBlacklist(byte[] plaintextChecksum, int goodPPFId, BlockAddress goodBlockAddress)
		{
			try
			{
				if (plaintextChecksum == null || plaintextChecksum.Length != 16)
				{
					throw new ArgumentException(nameof(plaintextChecksum));
				}

				// Only positive ids are accepted as a replacement PPF.
				if (goodPPFId <= 0)
				{
					throw new ArgumentOutOfRangeException(nameof(goodPPFId));
				}

				if (goodBlockAddress == null)
				{
					throw new ArgumentNullException(nameof(goodBlockAddress));
				}

				Tuple<long, long> splitChecksum = Converter.SplitChecksum(plaintextChecksum);
				byte[] serializedBlockAddress = BlockAddressSerializer.Serialize(goodBlockAddress);

				SQLiteParameter[] sqlParameters = new SQLiteParameter[]
				{
						new SqlParameter("@GPPF", DbType.Int32, goodPPFId),
						new SqlParameter("@GBA", DbType.Binary, serializedBlockAddress),
						new SqlParameter("@P1", DbType.Int64, splitChecksum.Item1),
						new SqlParameter("@P2", DbType.Int64, splitChecksum.Item2)
				};

				int affectedRows = PrepareSql(
						"UPDATE BlackBlock SET GoodPPFId = @GPPF, GoodBlockAddress = @GBA " +
						"WHERE PlainChecksum1 = @P1 AND PlainChecksum2 = @P2",
						sqlParameters).ExecuteNonQuery();

				// The WHERE matches on checksum only, so every blacklisted copy of that plaintext
				// is pointed at the same good block. Zero matches means nothing is blacklisted
				// with that checksum, and that is reported as a failure.
				if (affectedRows == 0)
				{
					throw new InvalidOperationException("UPDATE affected no rows");
				}
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to update black list", e, this);
				throw new StoreDatabaseException("FailedToUpdateBlackList", e);
			}
		}

		/// <summary>
		/// Delete all matching blocks from BlackBlock database
		/// </summary>
		/// <param name="predicate">Function to take block from blackblock and return true if it should be removed, false otherwise</param>
		/// <returns>The number of removed blocks</returns>
		public long DeleteMatchingBlocks(Func<BlockBlack, bool> predicate)
		{
			if (predicate == null)
			{
				throw new ArgumentNullException(nameof(predicate));
			}

			long totalNumberOfRemovedBlocks = 0;
			long totalNumberOfRemovedMappings = 0;
			long numMatched = 0;
			long numDidntMatch = 0;

			//Do it in single transaction. The delete romoves the blocks, but also marks them on a list of deleted blocks, which enumeration is doing.
			//If enumeration is in progress, when deletion happens, the deletion recording will fail.
			//Reading in transaction fixes this issue, as enumeration doesnt block other reads.
			using (IUnitOfWork unitOfWork = StartTransaction())
			{
				// Rows are deleted while the reader over the same table is still open, which is
				// why everything runs inside the one transaction.
				foreach (BlockBlack blackBlock in GetBlacklist())
				{
					if (predicate.Invoke(blackBlock))
					{
						++numMatched;

						SqlParameter blackBlockIdParam = new SqlParameter("@B", DbType.Int64, blackBlock.DbId);
						//Remove the blocks
						SQLiteCommand blacklistCommand = PrepareSql(
								"DELETE FROM BlackBlock WHERE BlackBlockId = @B",
								blackBlockIdParam);

						totalNumberOfRemovedBlocks += blacklistCommand.ExecuteNonQuery();

						//Remove the mappings
						SQLiteCommand affectedCommand = PrepareSql(
								"DELETE FROM AffectedEntity WHERE BlackBlockId = @B",
								blackBlockIdParam);

						totalNumberOfRemovedMappings += affectedCommand.ExecuteNonQuery();
					}
					else
					{
						++numDidntMatch;
					}
				}

				// The commit happens only after the whole enumeration, so a throwing predicate
				// leaves nothing committed by this call.
				unitOfWork.Commit();
			}

			//Just to double check we have the right number as querying X_changes() wont work on transaction
			Tracer.Debug("Deleted bad blocks matching predicate", new Dictionary<string, object>
			{
					{ "Matched", numMatched },
					{ "Unmatched", numDidntMatch },
					{ "Deleted", totalNumberOfRemovedBlocks },
					{ "Deleted affected entity", totalNumberOfRemovedMappings }
			}, this);
			return totalNumberOfRemovedBlocks;
		}

		/// <summary>
		/// Delete a specific black block from the blacklist
		/// </summary>
		/// <param name="block">The black block to delete</param>
		public void DeleteBlackBlock(BlockBlack block)
		{
			if (block == null)
			{
				throw new ArgumentNullException(nameof(block));
			}

			//Remove the exact block from blacklist
			SqlParameter blackBlockIdParam = new SqlParameter("B", DbType.Int64, block.DbId);
			int affectedRows = PrepareSql(
					"DELETE FROM BlackBlock WHERE BlackBlockId = @B",
					blackBlockIdParam).ExecuteNonQuery();

			if (affectedRows != 1 && affectedRows != 0)
			{
				throw new InvalidOperationException($"DELETE affected {affectedRows} rows instead of 0 or 1");
			}
		}

		/// <summary>
		/// Enumerate the content of BlackBlock database
		/// </summary>
		/// <returns>Enumerable list of blacklisted blocks</returns>
		public IEnumerable<BlockBlack> GetBlacklist()
		{
			// Ordering by PPF and address groups each file's blocks together in the enumeration.
			SQLiteCommand sqlCommand = PrepareSql(
					"SELECT BlackBlockId, PPFId, BlockAddress, PlainChecksum1, PlainChecksum2, " +
					"GoodPPFId, GoodBlockAddress FROM BlackBlock " +
					"ORDER BY PPFId, BlockAddress", (Action<SQLiteParameterCollection>)null);

			using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
			{
				while (reader.Read())
				{
					byte[] blockAddress = reader.GetFieldValue<byte[]>(2);

					BlockBlack blackBlock = new BlockBlack(reader.GetInt32(1), BlockAddressSerializer.Deserialize(blockAddress),
							Converter.MergeChecksum(reader.GetInt64(3), reader.GetInt64(4)))
					{
						DbId = reader.GetInt64(0)
					};

					// A NULL GoodPPFId marks an unhealed block, and the good address is read only
					// when a replacement PPF is present.
					if (!reader.IsDBNull(5))
					{
						//Good block address exists
						blackBlock.GoodPPFId = reader.GetInt32(5);
						byte[] goodBlockAddress = reader.GetFieldValue<byte[]>(6);
						blackBlock.GoodBlockAddress = BlockAddressSerializer.Deserialize(goodBlockAddress);
					}

					yield return blackBlock;
				}
			}
		}

		/// <summary>
		/// Return the number of blocks in the backlist
		/// </summary>
		/// <returns>The number of rows in the blacklist</returns>
		public long GetBlockCount()
		{
			try
			{
				return (long)PrepareSql(
						"SELECT COUNT(*) FROM BlackBlock",
						(Action<SQLiteParameterCollection>)null).ExecuteScalar();
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to get number of blocks from black list", e, this);
				throw new StoreDatabaseException("GetNumberOfCorruptedBlocksFromBackupHealthFailed", e);
			}
		}

		/// <summary>
		/// Get EntityID for an entity
		/// </summary>
		/// <param name="entity">The entity to fetch ID for</param>
		/// <returns>The EntityID of null if not found</returns>
		public long? GetEntityId(EntityIdentifier entity)
		{
			string propertyList = PropertyEncoder.Encode(entity);

			return (long?)PrepareSql(
					"SELECT EntityID FROM Entity WHERE EntityIdentifier = @E",
					new SqlParameter("@E", DbType.String, propertyList)).ExecuteScalar();
		}

		/// <summary>
		/// Returns the affected entity black blocks count for an entity id.
		/// </summary>
		/// <param name="entityId">The id of the entity to count black block entries</param>
		/// <returns>The number of black blocks related to the specific entity</returns>
		public long GetBadBlocksAffectedCountForEntity(long entityId)
		{
			return (long)PrepareSql("SELECT COUNT(*) FROM AffectedEntity WHERE EntityID = @E",
			new SqlParameter("@E", DbType.Int64, entityId)).ExecuteScalar();
		}

		/// <summary>
		/// Enumerates all blacklisted blocks for a specific PPF that have not been healed
		/// </summary>
		/// <param name="ppfId">The id of the parity protection file to check unhealed blocks</param>
		/// <returns>The enumeration of all blocks that have not been healed yet</returns>
		public IEnumerable<BlockBlack> GetUnhealedBlocks(int ppfId)
		{
			SQLiteCommand sqlCommand = PrepareSql(
					"SELECT PPFId, BlockAddress, PlainChecksum1, PlainChecksum2 FROM BlackBlock " +
					"WHERE PPFId = @PPF AND GoodPPFId IS NULL AND GoodBlockAddress IS NULL",
					new SqlParameter("@PPF", DbType.Int32, ppfId));

			using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
			{
				while (reader.Read())
				{
					byte[] blockAddress = reader.GetFieldValue<byte[]>(1);
					// This query does not select DbId, so results keep its default value.
					BlockBlack result = new BlockBlack()
					{
						PPFId = reader.GetInt32(0),
						BlockAddress = BlockAddressSerializer.Deserialize(blockAddress),
						PlaintextChecksum = Converter.MergeChecksum(reader.GetInt64(2), reader.GetInt64(3))
					};

					yield return result;
				}
			}
		}

		/// <summary>
		/// Removes all references to blocks found for an entity.
		/// </summary>
		/// <param name="entity">The entity get references for</param>
		/// <returns>True if there was at least one reference removed, false otherwise</returns>
		public bool RemoveAffectedEntity(EntityIdentifier entity)
		{
			string propertyList = PropertyEncoder.Encode(entity);
			// The subquery turns the encoded identifier into its EntityID. An unknown entity
			// deletes nothing and returns false.
			int affectedRows = PrepareSql(
					"DELETE FROM AffectedEntity WHERE EntityID in (" +
					"SELECT DISTINCT Entity.EntityID FROM Entity " +
					"INNER JOIN AffectedEntity ON Entity.EntityID = AffectedEntity.EntityID " +
					"WHERE Entity.EntityIdentifier = @EI)",
					new SqlParameter("@EI", DbType.String, propertyList)).ExecuteNonQuery();

			return affectedRows > 0;
		}

		/// <summary>
		/// Updates the AffectedEntity table from Mapping database with relevant first found dates per black block and entity.
		/// </summary>
		/// <param name="entityId">The entity id to update affected entity entries for</param>
		/// <param name="mappingPath">The path to the mapping database</param>
		/// <param name="maxBadBlockToUpdate">Max number of changes to affected entity table, more than this will return an exception</param>
		/// <returns>The number of rows changed in the affected entity table</returns>
		public int UpdateAffectedEntityFromMapping(long entityId, string mappingPath, long maxBadBlockToUpdate)
		{
			//Attach the mapping database
			List<long> fileIds = new List<long>();
			int affectedRows = 0;
			using (AttachDatabase(mappingPath, "mapping"))
			{
				SQLiteCommand queryStatement;

				//First get version from the mapping database
				queryStatement = PrepareSql("SELECT value FROM mapping.`lannoto_kvp` WHERE `key` = @A",
						new SqlParameter("@A", DbType.String, "VersionUTC"));
				// VersionUTC must be a round-trip timestamp with seven fractional digits and a
				// zone marker. RoundtripKind keeps its kind, so the ticks stored as LastUsed match
				// what GetAffectedEntities reads back as UTC. A missing key gives a null string
				// and ParseExact throws.
				DateTime mappingDateTime = DateTime.ParseExact((string)queryStatement.ExecuteScalar(),
						"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffffK",
						null,
						DateTimeStyles.RoundtripKind);

				//Get list of files in the mapping database
				queryStatement = PrepareSql("SELECT Id FROM File ORDER BY Size DESC", (Action<SQLiteParameterCollection>)null);
				using (SQLiteDataReader reader = queryStatement.ExecuteReader())
				{
					while (reader.Read())
					{
						fileIds.Add(reader.GetInt64(0));
					}
				}

				//Create temp indices in mapping database
				for (int i = 0; i < fileIds.Count && affectedRows < maxBadBlockToUpdate; ++i)
				{
					string fileId = fileIds[i].ToString(CultureInfo.InvariantCulture);
					string blockMapName = "blockmap" + fileId;
					string indexName = "mapping.IDX_blockmap" + fileId + "_PC1";

					DatabaseSchemaItem expectedIndex = new DatabaseSchemaItem(indexName, blockMapName, DatabaseSchemaItemType.Index,
							"CREATE INDEX " + indexName + " ON " + blockMapName + " (PlaintextChecksum1)");

					//In most cases it does exist, as afa backups are running with enough data for the index to kick in, this
					//properly matters little if silent mode was off as it will be created there if off as well
					bool indexExists;
					// The probe runs under the silent source so a missing index is not logged as a
					// schema problem; a missing index is handled just below.
					using (new ScopedTraceSource(DefaultSources.Silent))
					{
						indexExists = VerifySchemaItem(expectedIndex);
					}

					IReleasable temporaryIndex = null;
					if (!indexExists)
					{
						//At least try to speed up as much as possible.
						temporaryIndex = CreateTemporaryIndex(indexName, blockMapName, new[] { "PlaintextChecksum1" });
					}

					//Update affected entities, dont care much about performance, all the join field are indexed on both sides
					//Must have PlaintextChecksum1 indexed for efficient search, note that checksum2 is covered by primary key in the database.
					//Filter by entity id that we already know is there
					queryStatement = PrepareSql(
							"UPDATE AffectedEntity NOT INDEXED SET FirstUsed = MIN(MatchedBlocksInfo.FirstUsed), LastUsed = @LU FROM " +
							"(SELECT BlackBlockId, FirstUsed FROM BlackBlock " +
							"INNER JOIN " + blockMapName + " ON (" + blockMapName + ".PlaintextChecksum1 = BlackBlock.PlainChecksum1 AND " + blockMapName + ".PlaintextChecksum2 = BlackBlock.PlainChecksum2 " +
							"AND " + blockMapName + ".PPFId = BlackBlock.PPFId AND " + blockMapName + ".BlockAddress = BlackBlock.BlockAddress)) " +
							"AS MatchedBlocksInfo WHERE AffectedEntity.EntityID = @E AND MatchedBlocksInfo.BlackBlockId = AffectedEntity.BlackBlockId",
							new SqlParameter("@LU", DbType.Int64, mappingDateTime.Ticks),
							new SqlParameter("@E", DbType.Int64, entityId));
					// The count builds up across block maps. An AffectedEntity row matched in
					// several files is updated, and counted, once per file. Each pass sets
					// FirstUsed to the earliest FirstUsed matched in that file and LastUsed to the
					// mapping version ticks.
					affectedRows += queryStatement.ExecuteNonQuery();

					// The temporary index is released after each file, so at most one exists at a
					// time.
					if (temporaryIndex != null)
					{
						temporaryIndex.Release();
					}
				}

				//Sanity check
				if (affectedRows > maxBadBlockToUpdate)
				{
					throw new InvalidOperationException($"Update affected {affectedRows} rows that exceeds {maxBadBlockToUpdate}");
				}

				return affectedRows;
			}
		}

		/// <summary>
		/// Updates the AffectedEntity table from lifespan database with relevant first found dates per black block and entity.
		/// </summary>
		/// <param name="entityId">The entity id to update affected entity entries for</param>
		/// <param name="lifespanPath">The path to the lifespan</param>
		/// <param name="maxBadBlockToUpdate">Max number of changes to affected entity table, more than this will return an exception</param>
		/// <returns>The number of rows changed in the affected entity table</returns>
		public int UpdateAffectedEntityFromLifespan(long entityId, string lifespanPath, long maxBadBlockToUpdate)
		{
			using (AttachDatabase(lifespanPath, "ls"))
			{
				// Unlike the mapping update, this overwrites FirstUsed and LastUsed with the
				// lifespan values instead of taking a minimum.
				SQLiteCommand queryStatement = PrepareSql(
						"UPDATE AffectedEntity SET FirstUsed = MatchedBlocksInfo.FirstUsed, LastUsed =  MatchedBlocksInfo.LastUsed FROM " +
						"(SELECT BlackBlockId, FirstUsed, LastUsed FROM BlackBlock " +
						"INNER JOIN Lifespan ON (Lifespan.PlaintextChecksum1 = BlackBlock.PlainChecksum1 AND Lifespan.PlaintextChecksum2 = BlackBlock.PlainChecksum2 " +
						"AND Lifespan.PPFId = BlackBlock.PPFId AND Lifespan.BlockAddress = BlackBlock.BlockAddress)) " +
						"AS MatchedBlocksInfo WHERE AffectedEntity.EntityID = @E AND MatchedBlocksInfo.BlackBlockId = AffectedEntity.BlackBlockId",
						new SqlParameter("@E", DbType.Int64, entityId));

				int affectedRows = queryStatement.ExecuteNonQuery();

				//Sanity check
				if (affectedRows > maxBadBlockToUpdate)
				{
					throw new InvalidOperationException($"Update affected {affectedRows} rows that exceeds {maxBadBlockToUpdate}");
				}

				return affectedRows;
			}
		}

		/// <summary>
		/// Add a relationship from a black block to an affected entity if not already exist
		/// </summary>
		/// <param name="entityId">The parity protection file id of the block to relation</param>
		/// <param name="blackBlockId">The black block that entity was affected by</param>
		private void LinkBlackBlockToEntity(long entityId, long blackBlockId)
		{
			try
			{
				//ignore if it's already there
				int affectedRows = PrepareSql(
						"INSERT OR IGNORE INTO AffectedEntity (EntityID, BlackBlockId) " +
						"VALUES (@E, @B) ",
						new SqlParameter("@E", DbType.Int64, entityId),
						new SqlParameter("@B", DbType.Int64, blackBlockId)).ExecuteNonQuery();

				if (affectedRows != 0 && affectedRows != 1)
				{
					throw new InvalidOperationException($"INSERT into AffectedEntity affected {affectedRows} rows instead of 0 or 1");
				}
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to link black block to entity", e, this);
				throw new StoreDatabaseException("FailedInsertingInBlackList", e);
			}
		}

		/// <summary>
		/// Inserts the black block if not already there, and links an entity to a black block.
		/// </summary>
		/// <param name="block">The black block</param>
		/// <param name="entityId">The entity id</param>
		public void InsertLinkBlock(BlockBlack block, long entityId)
		{
			//Add / update block
			long blackBlockId = InsertBlock(block.PPFId, block.BlockAddress, block.PlaintextChecksum);

			//Link entity to block if not already linked
			LinkBlackBlockToEntity(entityId, blackBlockId);
		}

		/// <summary>
		/// Get enumeration of all affected entities with min and max used dates.
		/// </summary>
		/// <returns>The affected entities with first and last used.</returns>
		public IEnumerable<AffectedEntity> GetAffectedEntities()
		{
			// Only blocks without a healthy replacement count. Each entity gets its earliest
			// FirstUsed and latest LastUsed across those blocks.
			SQLiteCommand sqlCommand = PrepareSql(
					"SELECT EntityIdentifier, MIN(FirstUsed) AS FirstUsedVersion, MAX(LastUsed) AS LastUsedVersion FROM Entity " +
					"INNER JOIN AffectedEntity ON Entity.EntityID = AffectedEntity.EntityID " +
					"INNER JOIN BlackBlock ON AffectedEntity.BlackBlockId = BlackBlock.BlackBlockId " +
					"WHERE BlackBlock.GoodPPFId IS NULL GROUP BY EntityIdentifier", (Action<SQLiteParameterCollection>)null);

			using (SQLiteDataReader reader = sqlCommand.ExecuteReader())
			{
				while (reader.Read())
				{
					long startDateTimeTicks = reader.GetInt64(1);
					long endDateTimeTicks = reader.GetInt64(2);

					//Convert the date times from ticks to DateTimes with the correct kind.
					(DateTime startDateTime, DateTime endDateTime) = (new DateTime(startDateTimeTicks, DateTimeKind.Utc), new DateTime(endDateTimeTicks, DateTimeKind.Utc));

					EntityIdentifier entity = EntityIdentifier.DecodeFromProperties<EntityIdentifier>(reader.GetString(0));
					yield return new AffectedEntity(entity, (startDateTime, endDateTime));
				}
			}
		}

		/// <summary>
		/// Removes all affected entity links to black blocks that has been healed.
		/// This also removes orphaned entries in the entity table.
		/// </summary>
		/// <returns>The number of affected entity links that has been removed.</returns>
		public int RemoveAffectedEntities()
		{
			try
			{

				//Remove all rows in AffectedEntity that is healed or has no corresponding black block
				int numberOfRemovedVersionEntries = PrepareSql(
						"DELETE FROM AffectedEntity WHERE BlackBlockId IN (" +
						"SELECT AE.BlackBlockId FROM AffectedEntity AE LEFT OUTER JOIN BlackBlock AS NF ON (AE.BlackBlockId = NF.BlackBlockId) " +
						"LEFT OUTER JOIN BlackBlock AS H ON (AE.BlackBlockId = H.BlackBlockId) " +
						"WHERE H.GoodPPFId IS NOT NULL OR NF.BlackBlockId IS NULL)", (Action<SQLiteParameterCollection>)null).ExecuteNonQuery();

				//Remove all rows in Entity that is not referred by AffectedEntity
				int numberOfRemovedEntries = PrepareSql(
						"DELETE FROM Entity WHERE EntityID NOT IN (SELECT EntityId FROM AffectedEntity)", (Action<SQLiteParameterCollection>)null).ExecuteNonQuery();

				//Just do additional clean up.
				PrepareSql(
						"DELETE FROM AffectedEntity WHERE EntityID NOT IN (SELECT EntityID FROM AffectedEntity)", (Action<SQLiteParameterCollection>)null).ExecuteNonQuery();

				Tracer.Info($"Removed {numberOfRemovedEntries} entities from BlockBlack db and {numberOfRemovedVersionEntries} versions.", this);
				return numberOfRemovedEntries;
			}
			catch (Exception e)
			{
				Tracer.Fatal("Failed to remove affected entities", e, this);
				throw new StoreDatabaseException("FailedToRemoveAffectedEntity", e);
			}
		}

		/// <summary>
		/// Unlinks a specific block from a specific entity, will not unlink if other entities are linked to the same block.
		/// </summary>
		/// <param name="block">The block</param>
		/// <param name="entityId">The entity</param>
		/// <returns>True if entity was unlinked, false otherwise</returns>
		public bool UnlinkBlockFromEntityIfFound(BlockInfo block, long entityId)
		{
			Tuple<long, long> splitChecksum = Converter.SplitChecksum(block.SharedBlock.PlaintextChecksum);

			// The cast throws InvalidCastException if the block is not located in a parity
			// protection file.
			PPFBlockLocation blockLocation = (PPFBlockLocation)block.SharedBlock.Location;
			byte[] serializedBlockAddress = BlockAddressSerializer.Serialize(blockLocation.Address);

			long? blackBlockId = GetBlackBlock(blockLocation.PPFId, serializedBlockAddress, splitChecksum);
			// When the block is not blacklisted, the delete is skipped and false is returned.
			return blackBlockId != null && PrepareSql(
					"DELETE FROM AffectedEntity WHERE BlackBlockId = @B AND EntityID = @E",
					new SqlParameter("@B", DbType.Int64, blackBlockId),
					new SqlParameter("@E", DbType.Int64, entityId)).ExecuteNonQuery() >= 1;
		}

		protected override uint GetSchemaVersion()
		{
			return CurrentVersion;
		}

		/// <summary>
		/// This method updates the schema from previousVersion of the database to the current schema version
		/// It will excute all create statements provided in GetSchemaItems that doesnt already exist int the database
		/// </summary>
		/// <param name="previousVersion">The schema version of the database before the upgrade</param>
		protected override void UpgradeSchema(uint previousVersion)
		{
			//Step up from version 3 to current version 5
			if (previousVersion == 3 || previousVersion == 4) //Blacklist database didn't exist in version 1 or 2
			{
				Tracer.Info($"Upgrading schema version from {previousVersion} to 5", this);
				// SQLite cannot add a constraint to an existing table, so the table is renamed,
				// recreated with the V5 layout, copied and dropped. SELECT * depends on the old
				// column order matching the new one. OR IGNORE drops rows that break the new
				// unique index or CHECK.
				string[] upgradeStatements =
				{
						//Rename Blackblock and add new columns in a transaction to be safe.
						"ALTER TABLE BlackBlock RENAME TO BlackBlock_PreV5",
						BlackBlockCreateTableStatementV5,
						"INSERT OR IGNORE INTO BlackBlock SELECT * FROM BlackBlock_PreV5",
						"DROP TABLE BlackBlock_PreV5",
						//Create unique index
						BlackBlockUniqueIndexStatementV5,

						//Rename AffectedEntity add and change structure in a transaction to be safe.
						"ALTER TABLE AffectedEntity RENAME TO AffectedEntity_PreV5",
						AffectedEntityCreateTableStatementV5,
						"INSERT INTO AffectedEntity (EntityID, BlackBlockId, FirstUsed) SELECT EntityID, BlackBlockId, IFNULL(LastUsed, 0) FROM AffectedEntity_PreV5",
						"DROP TABLE AffectedEntity_PreV5;"
				};

				using (IUnitOfWork unitOfWork = StartTransaction())
				{
					string failedStatement = string.Empty;

					try
					{
						foreach (string statement in upgradeStatements)
						{
							// The statement is kept so the log names the one that failed.
							failedStatement = statement;

							using (SQLiteCommand upgradeCommand = CreateCommand(failedStatement))
							{
								upgradeCommand.ExecuteNonQuery();
							}
						}
					}
					catch (Exception e)
					{
						//Lets log to check why upgrading failed
						Tracer.Fatal("An error has occurred while upgrading blacklist schema to version 5", new Dictionary<string, object>() { { "Exception", e }, { "Failed Statement", failedStatement } }, this);
						throw;
					}

					unitOfWork.Commit();
				}

				// After a successful upgrade, the check below passes and the file is vacuumed.
				previousVersion = 5; //We don't need to do more
				Tracer.Info($"Database schema upgraded to version {previousVersion}", this);
			}

			// Only 3 and 4 have an upgrade path. A database already at 5 falls through to Vacuum,
			// and any other version throws.
			if (previousVersion != CurrentVersion)
			{
				throw new NotSupportedException($"Upgrade from version {previousVersion} is not supported yet.");
			}

			//Free up space, switching from V3 -> V5 the size is reduced.
			Vacuum();
		}

		/// <summary>
		/// These items describe the V5 objects, so a fresh database gets the same layout an
		/// upgraded one ends up with.
		/// </summary>
		protected override DatabaseSchemaItem[] GetSchemaItems()
		{
			return new DatabaseSchemaItem[]
			{
					new DatabaseSchemaItem("BlackBlock", "BlackBlock", DatabaseSchemaItemType.Table, BlackBlockCreateTableStatementV5),
					new DatabaseSchemaItem("IDX_BlackBlockUnique", "BlackBlock", DatabaseSchemaItemType.Index, BlackBlockUniqueIndexStatementV5),
					new DatabaseSchemaItem("AffectedEntity", "AffectedEntity", DatabaseSchemaItemType.Table, AffectedEntityCreateTableStatementV5),
					new DatabaseSchemaItem("Entity", "Entity", DatabaseSchemaItemType.Table, EntityCreateTableStatementV5)
			};
		}
	}
}
