/*
 * Keeps one SQLite table per source file, interimmap{fileId}, on top of the file and key-value
 * storage of BaseMappingDatabase. Each row maps a block's offset in the source to its plaintext
 * length, its checksum stored as two long columns, and the location of its raw data. InsertFile
 * creates a file's table and index and DeleteFile drops it, so blocks can be inserted and read
 * only between those two calls. Every read goes through ConstructBlockSource, which checks each
 * row and rebuilds blank blocks from marker checksums, and ReadAllInContiguousGroups batches the
 * ordered rows into runs. When opened with a lifetime database path, non-blank rows whose checksum
 * is found there are repointed to the location recorded in that database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	public class InterimDatabase : BaseMappingDatabase
	{
		/// <summary>
		/// A batch of blocks read in offset order. The same read ends each batch either at a gap in
		/// offsets or when the batch reaches its size limit.
		/// </summary>
		public class BlockGroup
		{
			/// <summary>
			/// Both flags are set on a run that fits in one group. Neither flag is set on a middle
			/// piece of a long run that was split only by size.
			/// </summary>
			[Flags]
			public enum Delineations
			{
				First = 1,
				Last = 2
			}

			public readonly IEnumerable<BlockSource> Blocks;

			public readonly Delineations Delineation;

			public BlockGroup(IEnumerable<BlockSource> blocks, Delineations delineation)
			{
				Blocks = blocks;
				Delineation = delineation;
			}

			/// <summary>
			/// Blocks must not be empty, because First() throws on an empty sequence.
			/// ReadAllInContiguousGroups never yields an empty group.
			/// </summary>
			public long StartOffset => Blocks.First().OffsetInSource;

			public long EndOffset => Blocks.Last().NextOffsetInSource;
		}

		private const int CurrentSchemaVersion = 2;

		public const string KeyPrevVersionUtc = "PrevVersionUTC";

		public InterimDatabase(string path, string lifetimePath, ILogProvider logger)
			: base(path, lifetimePath, logger)
		{
		}

		public InterimDatabase(string path, ILogProvider logger)
			: base(path, logger)
		{
		}

		/// <summary>
		/// Sets the base backup version first, then stores the previous version under the
		/// KeyPrevVersionUtc key.
		/// </summary>
		public void SetBackupVersion(DateTime version, DateTime? prevVersion)
		{
			SetBackupVersion(version);
			PrevVersionUtc = prevVersion;
		}

		public DateTime? PrevVersionUtc
		{
			get
			{
				return GetDateFormKvp("PrevVersionUTC");
			}
			set
			{
				SetDateToKvp("PrevVersionUTC", value);
			}
		}

		/// <summary>
		/// The base class registers the file and supplies its id. The id is then used to name that
		/// file's own block table.
		/// </summary>
		public override long InsertFile(string originalFilename, long sourceSize, long? sourceFileId = null)
		{
			long fileId = base.InsertFile(originalFilename, sourceSize, sourceFileId);
			try
			{
				int rowsAffected = PrepareSql(string.Format("CREATE TABLE interimmap{0} (", fileId) + "OffsetInSource INTEGER NOT NULL, " + "PlaintextLength INTEGER NOT NULL, " + "PlaintextChecksum1 INTEGER NOT NULL, " + "PlaintextChecksum2 INTEGER NOT NULL, " + "RawDataFileId INTEGER NOT NULL, RawDataFileOffset INTEGER NOT NULL, PRIMARY KEY (OffsetInSource))").ExecuteNonQuery();
				ResetCommandCache();
				if (rowsAffected != 1)
				{
					throw new InvalidOperationException($"CREATE TABLE returned {rowsAffected} instead of 1");
				}
				// This is the same checksum index that UpgradeSchema adds to tables created under
				// schema version 1.
				PrepareSql($"CREATE INDEX interimmap{fileId}_PT1_IDX ON interimmap{fileId} (PlaintextChecksum1)").ExecuteNonQuery();
				ResetCommandCache();
				return fileId;
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_035", ex);
			}
		}

		/// <summary>
		/// The block table is dropped before the base record is removed. If the drop fails, the
		/// wrapped exception stops the call, so the file record stays in place.
		/// </summary>
		public override void DeleteFile(long sourceFileId)
		{
			try
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Deleting interimmap " + sourceFileId);
				int rowsAffected = PrepareSql($"DROP TABLE interimmap{sourceFileId}").ExecuteNonQuery();
				ResetCommandCache();
				if (rowsAffected != 0)
				{
					throw new InvalidOperationException($"DROP TABLE affected {rowsAffected} rows instead of 0");
				}
			}
			catch (Exception innerException)
			{
				throw new DedupException(DedupException.Codes.DbDeleteInterimTableFailed, innerException);
			}
			base.DeleteFile(sourceFileId);
		}

		/// <summary>
		/// A row holds either a real block or a blank one. The two kinds are told apart again on
		/// read by ConstructBlockSource.
		/// </summary>
		public override void InsertBlock(long fileId, BlockSource block)
		{
			try
			{
				LannotoTuple<long, long> splitChecksum;
				long rawDataFileOffset;
				// A blank block stores a marker checksum pair, zero or inactive, instead of a real
				// checksum. Its RawDataFileOffset column holds the block's plaintext length, not a
				// data location.
				if (block.IsBlank)
				{
					splitChecksum = (block.IsZero ? ZeroBlockChecksum : InactiveBlockChecksum);
					rawDataFileOffset = block.PlaintextLength;
				}
				else
				{
					// For a real block, the checksum is split into two long values so it fits the
					// two INTEGER columns. MergeChecksum rejoins them on read.
					splitChecksum = LannotoConverter.SplitChecksum(block.PlaintextChecksum);
					rawDataFileOffset = block.SharedBlock.RawDataFileOffset;
				}
				int rowsAffected = PrepareSql(string.Format("INSERT INTO interimmap{0} (OffsetInSource, PlaintextLength, PlaintextChecksum1, PlaintextChecksum2, RawDataFileId, RawDataFileOffset) ", fileId) + "VALUES (@O, @L, @P, @Q, @RI, @RO)", new Database.SqlParameter("@O", DbType.Int64, block.OffsetInSource), new Database.SqlParameter("@L", DbType.Int64, block.PlaintextLength), new Database.SqlParameter("@P", DbType.Int64, splitChecksum.Item1), new Database.SqlParameter("@Q", DbType.Int64, splitChecksum.Item2), new Database.SqlParameter("@RI", DbType.Int64, block.SharedBlock.RawDataFileId), new Database.SqlParameter("@RO", DbType.Int64, rawDataFileOffset)).ExecuteNonQuery();
				if (rowsAffected != 1)
				{
					throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
				}
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_036", ex);
			}
		}

		/// <summary>
		/// Rows are yielded lazily in ascending OffsetInSource, so the reader stays open until
		/// enumeration ends or is disposed. Column indexes 0 to 5 follow the SELECT order, not the
		/// order of ConstructBlockSource's parameters.
		/// </summary>
		internal IEnumerable<BlockSource> ReadAll(long fileId)
		{
			SQLiteCommand command = PrepareSql(string.Format("SELECT OffsetInSource, " + "PlaintextChecksum1, " + "PlaintextChecksum2, " + "RawDataFileId, " + "RawDataFileOffset, " + "PlaintextLength " + "FROM interimmap{0} ORDER BY OffsetInSource", fileId));

			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					BlockSource blockSource = ConstructBlockSource(fileId, reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0), reader.GetInt32(5), reader.GetInt32(3), reader.GetInt64(4));
					yield return blockSource;
				}
			}
		}

		/// <summary>
		/// Cuts the ordered blocks into groups at each gap and every maxGroupSize blocks. For
		/// example, with maxGroupSize 2 and blocks at 0, 10, 20 and 50, each of length 10, the
		/// first group is 0 and 10 (First). Next comes 20 alone (Last), because 20+10 is not 50.
		/// The final group is 50 (First|Last).
		/// </summary>
		internal IEnumerable<BlockGroup> ReadAllInContiguousGroups(long fileId, int maxGroupSize)
		{
			if (maxGroupSize <= 0)
			{
				throw new ArgumentOutOfRangeException("maxGroupSize", maxGroupSize, "Maximum group size must be positive");
			}

			List<BlockSource> blockGroup = new List<BlockSource>();
			BlockSource prevBlock = null;
			BlockGroup.Delineations delineation = BlockGroup.Delineations.First;

			foreach (BlockSource block in ReadAll(fileId))
			{
				// A block counts as contiguous when it starts exactly where the previous one ends,
				// that is, its offset equals the previous offset plus the previous plaintext
				// length.
				if (prevBlock != null && block.OffsetInSource != prevBlock.OffsetInSource + prevBlock.PlaintextLength && blockGroup.Count > 0)
				{
					// This block is not contiguous, return the current block group
					yield return new BlockGroup(blockGroup, delineation | BlockGroup.Delineations.Last);

					// New block group and restart the delineation logic
					blockGroup = new List<BlockSource>();
					// A fresh list is created rather than clearing the old one, because the
					// yielded BlockGroup keeps a reference to the list it was given.
					delineation = BlockGroup.Delineations.First;
				}
				else if (blockGroup.Count >= maxGroupSize)
				{
					// Too many blocks in block group, return the current block group
					yield return new BlockGroup(blockGroup, delineation);

					// Start over
					blockGroup = new List<BlockSource>();
					// A group that starts after a split made only by size is not the start of its
					// run, so it gets neither flag.
					delineation = 0;
				}

				blockGroup.Add(block);
				prevBlock = block;
			}

			// This group always ends its run, so Last is added. It keeps First only if no earlier
			// group began the same run.
			if (blockGroup.Count > 0)
			{
				// Last block, do not need to check prev block
				yield return new BlockGroup(blockGroup, delineation | BlockGroup.Delineations.Last);
			}
		}

		/// <summary>
		/// Looks up one row by its primary key, OffsetInSource. A missing row, or any failure while
		/// building it, is rethrown wrapped as ALTERR_DEDUP_DB_037.
		/// </summary>
		internal BlockSource Read(long fileId, long offsetInSource)
		{
			try
			{
				SQLiteCommand command = PrepareSql(string.Format("SELECT OffsetInSource, " + "PlaintextChecksum1, " + "PlaintextChecksum2, " + "RawDataFileId, " + "RawDataFileOffset, " + "PlaintextLength " + "FROM interimmap{0} " + "Where OffsetInSource=@offset", fileId));
				command.Parameters.Add((SQLiteParameter)new Database.SqlParameter("@offset", DbType.Int64, offsetInSource));
				BlockSource blockSource = null;
				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					if (reader.HasRows)
					{
						while (reader.Read())
						{
							blockSource = ConstructBlockSource(fileId, reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(0), reader.GetInt32(5), reader.GetInt32(3), reader.GetInt64(4));
						}
					}
				}

				if (blockSource == null)
				{
					string message = $"Unable to find block for file ID {fileId} and offset {offsetInSource}";
					Logger.Trace(this, MethodBase.GetCurrentMethod(), message);
					throw new InvalidOperationException(message);
				}

				return blockSource;
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_DEDUP_DB_037", ex);
			}
		}

		/// <summary>
		/// Every failure in here is rethrown as an InvalidInterimDatabase error that carries the
		/// database path. This includes an OverflowException from the checked cast when fileId
		/// exceeds the int range, and a failed BlockDedup cast.
		/// </summary>
		private BlockSource ConstructBlockSource(long fileId, long checksumPart1, long checksumPart2, long offsetInSourceFile, int plaintextLength, int rawDataFileId, long rawDatafileOffset)
		{
			BlockSource blockSource = null;
			try
			{
				BlockSource newBlockSource = new BlockSource
				{
					OffsetInSource = offsetInSourceFile,
					SourceFileId = checked((int)fileId)
				};
				newBlockSource.SharedBlock.RawDataFileId = rawDataFileId;
				newBlockSource.SharedBlock.RawDataFileOffset = rawDatafileOffset;
				((BlockDedup)newBlockSource.SharedBlock).PlaintextLength = plaintextLength;
				// The block is assigned only after it has been fully created, so the trace in the
				// catch runs only when a block object exists.
				blockSource = newBlockSource;
				if (((BlockDedup)blockSource.SharedBlock).PlaintextLength <= 0)
				{
					throw new FormatException("Invalid block length: " + ((BlockDedup)blockSource.SharedBlock).PlaintextLength);
				}
				// A RawDataFileId of 0 marks a blank row. The zero pair gets the shared zero
				// payload, the inactive pair gets no payload, and any other pair is rejected.
				if (blockSource.SharedBlock.RawDataFileId == 0)
				{
					if (checksumPart1 == ZeroBlockChecksum.Item1 && checksumPart2 == ZeroBlockChecksum.Item2)
					{
						blockSource.Payload = BlockSource.ZeroBlockPayload;
					}
					else if (checksumPart1 != InactiveBlockChecksum.Item1 || checksumPart2 != InactiveBlockChecksum.Item2)
					{
						throw new FormatException("Invalid checksum for blank block");
					}
					// Blank rows stored their length in this column, so it is replaced with -1
					// instead of being returned as a data location.
					blockSource.SharedBlock.RawDataFileOffset = -1L;
				}
				else
				{
					blockSource.PlaintextChecksum = LannotoConverter.MergeChecksum(checksumPart1, checksumPart2);
				}
			}
			catch (Exception innerException)
			{
				if (blockSource != null)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), blockSource, "Corrupted block in interim database");
				}
				throw new DedupException(DedupException.Codes.InvalidInterimDatabase, innerException, Path);
			}
			return blockSource;
		}

		protected override uint GetSchemaVersion()
		{
			return 2u;
		}

		/// <summary>
		/// Reads every file id first and closes that reader, then probes each block table with a
		/// limit-1 query naming five of its columns. Any exception, such as a missing table or
		/// column, makes the check return false.
		/// </summary>
		protected override bool VerifyDataConstraints()
		{
			List<int> fileIds = new List<int>();
			using (SQLiteCommand command = new SQLiteCommand("select Id from file", DbConnection))
			{
				using (SQLiteDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						fileIds.Add(reader.GetInt32(0));
					}
				}
			}

			foreach (int fileId in fileIds)
			{
				try
				{
					using (SQLiteCommand command = new SQLiteCommand("select `OffsetInSource`, `PlaintextChecksum1`, `PlaintextChecksum2`, `RawDataFileId`, `RawDataFileOffset` from `interimmap" + fileId.ToString(CultureInfo.InvariantCulture) + "` limit 1", DbConnection))
					{
						using (SQLiteDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
							}
						}
					}
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A version 1 database is upgraded by adding the checksum index to every existing table
		/// and then counting as version 2. Any starting version other than 1 or 2 throws
		/// NotSupportedException.
		/// </summary>
		protected override void UpgradeSchema(uint previousVersion)
		{
			if (previousVersion == 1)
			{
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Upgrading schema from version 1 to 2");
				SourceFile[] sourceFiles = GetSourceFiles().ToArray();
				Logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("{0} indexes need to be added", sourceFiles.Length));
				foreach (SourceFile sourceFile in sourceFiles)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Adding index: {sourceFile}");
					PrepareSql(string.Format("CREATE INDEX interimmap{0}_PT1_IDX ON interimmap{1} (PlaintextChecksum1)", sourceFile.Id, sourceFile.Id)).ExecuteNonQuery();
					ResetCommandCache();
				}
				Logger.Trace(this, MethodBase.GetCurrentMethod(), "Added all indexes");
				previousVersion++;
				Logger.Trace(this, MethodBase.GetCurrentMethod(), $"Database version now is {previousVersion}.");
			}
			if (previousVersion != 2)
			{
				throw new NotSupportedException(string.Format("Upgrade from version {0} is not supported yet.", previousVersion));
			}
		}

		/// <summary>
		/// Runs only when a lifetime database path was supplied. It attaches that database as
		/// LIFETIME and updates every interim table in one transaction.
		/// </summary>
		protected override void PostOpenInitialization()
		{
			if (lifetimePath == null)
			{
				// no longer need to update the path potentially
				return;
			}

			// New DB. Go through each interim DB and update the locations of blocks contained in the lifetime DB
			int[] interimFileIds = GetSourceFiles().Select(x => (int)x.Id).ToArray();
			// The file ids are gathered before the attach, so the updates below cover the tables
			// that existed when the database was opened.
			SQLiteCommand attachCommand = GetCachedCommand("attachlifetime");
			if (attachCommand == null)
			{
				attachCommand = new SQLiteCommand("ATTACH ? as LIFETIME");
				attachCommand.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
				CacheCommand("attachlifetime", attachCommand);
			}
			attachCommand.Parameters[0].Value = lifetimePath;
			attachCommand.ExecuteNonQuery();
			ResetCommandCache();

			bool transactionStarted = false;
			bool commit = false;
			try
			{
				BeginTransaction();
				transactionStarted = true;
				foreach (int fileId in interimFileIds)
				{
					SQLiteCommand updateCommand = GetCachedCommand($"interimmap{fileId}partial");
					if (updateCommand == null)
					{
						// Only non-blank rows (RawDataFileId not 0) are updated. A checksum pair
						// that has no match in LIFETIME keeps its current location.
						updateCommand = new SQLiteCommand($"with blocks(checksum1, checksum2, id, offset) as (select PlainChecksum1, PlainChecksum2, RawDataFileId, RawDataFileOffset from LIFETIME.BlockLifetime) update interimmap{fileId} set RawDataFileId = (select id from blocks where checksum1 = PlaintextChecksum1 and checksum2 = PlaintextChecksum2), RawDataFileOffset = (select offset from blocks where checksum1 = PlaintextChecksum1 and checksum2 = PlaintextChecksum2) where RawDataFileId != 0 and exists (select 1 from blocks where checksum1 = PlaintextChecksum1 and checksum2 = PlaintextChecksum2)");
						CacheCommand($"interimmap{fileId}partial", updateCommand);
					}
					updateCommand.ExecuteNonQuery();
				}
				commit = true;
			}
			finally
			{
				// The transaction is committed only if every table was updated. An exception from
				// any update rolls back all of them.
				if (transactionStarted)
				{
					if (commit)
					{
						CommitTransaction(true);
					}
					else
					{
						RollbackTransaction();
					}
				}
				// Detaching runs in the finally block, so LIFETIME is released whether the updates
				// commit, roll back, or the transaction could not be started.
				SQLiteCommand detachCommand = GetCachedCommand("detachlifetime");
				if (detachCommand == null)
				{
					detachCommand = new SQLiteCommand("DETACH LIFETIME");
					detachCommand.Parameters.Add(new SQLiteParameter(System.Data.DbType.String));
					CacheCommand("detachlifetime", detachCommand);
				}
				detachCommand.Parameters[0].Value = lifetimePath;
				detachCommand.ExecuteNonQuery();
				ResetCommandCache();
			}
		}
	}
}
