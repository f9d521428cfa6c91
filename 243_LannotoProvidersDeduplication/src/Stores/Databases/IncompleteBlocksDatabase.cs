/*
 * Keeps a SQLite table of block locations keyed by content checksum, so that blocks can be found
 * by their content. Each checksum is split by LannotoConverter.SplitChecksum into two integer
 * columns when it is stored, and rebuilt with MergeChecksum when rows are read, so the two
 * conversions must stay inverse to each other. Callers insert rows one at a time and can then look
 * up all locations of a checksum, test whether it exists, list one row per distinct checksum, or
 * total the distinct sizes. The two overrides give the Database base class the schema version and
 * the table definition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.ThinDB;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Providers.Deduplication.Utils;
using JetBrains.Annotations;

namespace Lannoto.Providers.Deduplication.Stores.Databases
{
	internal class IncompleteBlocksDatabase : Database
	{
		public IncompleteBlocksDatabase(string path, Lannoto.Contracts.Interfaces.Logging.ILogProvider logger = null) : base(path, logger)
		{
		}

		internal SQLiteConnection Connection => DbConnection;

		/// <summary>
		/// Adds one row for the block's location; the composite primary key makes SQLite reject a
		/// second insert of the same location. Any failure is traced with the file ID and offset
		/// and then rethrown unchanged.
		/// </summary>
		public void InsertFileCheckSum(BlockInfo block)
		{
			try
			{
				LannotoTuple<long, long> splitChecksum = LannotoConverter.SplitChecksum(block.SharedBlock.PlaintextChecksum);
				int rowsAffected = PrepareSql("INSERT INTO FileChecksums (PlaintextChecksum1, PlaintextChecksum2, OffsetInSource, SourceFileID, PlainTextLength) VALUES (@P, @Q, @O, @S, @L)", new SQLiteParameter[]
				{
					new Database.SqlParameter("@P", DbType.Int64, splitChecksum.Item1),
					new Database.SqlParameter("@Q", DbType.Int64, splitChecksum.Item2),
					new Database.SqlParameter("@O", DbType.Int64, block.OffsetInSource),
					new Database.SqlParameter("@S", DbType.Int64, block.SourceFileId),
					new Database.SqlParameter("@L", DbType.Int64, block.PlaintextLength)
				}).ExecuteNonQuery();
				if (rowsAffected != 1)
				{
					throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");
				}
			}
			catch (Exception)
			{
				Tracer.Error($"Failed to insert SourceFileId: {block.SourceFileId} with offset: {block?.OffsetInSource}", this, "InsertFileCheckSum");
				throw;
			}
		}

		/// <summary>
		/// Counts distinct checksum pairs, so a block stored at several locations counts once: rows
		/// (A at 0), (A at 4096) and (B at 0) give 2. The method returns -1 only when the scalar is
		/// null or DBNull.
		/// </summary>
		public long GetUniqueFileChecksumsCount()
		{
			object count = PrepareSql("SELECT Count(*) FROM (            Select Distinct PlainTextChecksum1, PlainTextChecksum2            FROM FileChecksums       ) UniqueSums;").ExecuteScalar();
			if (count != null && count != DBNull.Value)
			{
				return (long)count;
			}
			return -1L;
		}

		/// <summary>
		/// The body runs lazily, on the first MoveNext, and the reader stays open until enumeration
		/// ends or is disposed. For each checksum it yields the row with the smallest ROWID.
		/// PlainTextLength is not selected, so every result carries length 0.
		/// </summary>
		public IEnumerable<BlockInfo> ReadAllUniqueFileChecksums()
		{
			SQLiteCommand query = PrepareSql("SELECT PlaintextChecksum1, PlaintextChecksum2, OffsetInSource, SourceFileID FROM FileChecksums WHERE ROWID IN (     SELECT MIN(ROWID) AS ID     FROM FileChecksums     Group by PlaintextChecksum1, PlaintextChecksum2 );");
			using (SQLiteDataReader reader = query.ExecuteReader())
			{
				while (reader.Read())
				{
					BlockInfo blockInfo = ConstructIncompleteBlockSource(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), 0, reader.GetInt32(3));
					yield return blockInfo;
				}
			}
		}

		/// <summary>
		/// ExecuteScalar returns null when no row matches, so any match makes this true; limit 1
		/// stops the query at the first match.
		/// </summary>
		public bool ChecksumExists(long checksumPart1, long checksumPart2)
		{
			return PrepareSql("SELECT PlaintextChecksum1 FROM FileChecksums WHERE PlaintextChecksum1 = @PlaintextChecksum1 AND PlaintextChecksum2 = @PlaintextChecksum2 limit 1", new SQLiteParameter[]
			{
				new Database.SqlParameter("@PlaintextChecksum1", DbType.Int64, checksumPart1),
				new Database.SqlParameter("@PlaintextChecksum2", DbType.Int64, checksumPart2)
			}).ExecuteScalar() != null;
		}

		/// <summary>
		/// Returns every stored location of the checksum, with its length and file ID. When nothing
		/// matches, the result is an empty list, never null.
		/// </summary>
		[NotNull]
		public IList<BlockInfo> ReadBlocksForChecksum([NotNull] byte[] checksum)
		{
			LannotoTuple<long, long> splitChecksum = LannotoConverter.SplitChecksum(checksum);
			using (SQLiteDataReader sqliteDataReader = PrepareSql("SELECT PlaintextChecksum1, PlaintextChecksum2, OffsetInSource, SourceFileID, PlainTextLength FROM FileChecksums where PlaintextChecksum1 = @P and PlaintextChecksum2 = @Q", new SQLiteParameter[]
			{
				new Database.SqlParameter("@P", DbType.Int64, splitChecksum.Item1),
				new Database.SqlParameter("@Q", DbType.Int64, splitChecksum.Item2)
			}).ExecuteReader())
			{
				if (sqliteDataReader.HasRows)
				{
					IList<BlockInfo> blocks = new List<BlockInfo>();
					while (sqliteDataReader.Read())
					{
						// Column 4, the length, goes to plainTextLength and column 3, the file ID,
						// goes to sourceFileId, the reverse of their column order.
						BlockInfo block = this.ConstructIncompleteBlockSource(sqliteDataReader.GetInt64(0), sqliteDataReader.GetInt64(1), sqliteDataReader.GetInt64(2), sqliteDataReader.GetInt32(4), sqliteDataReader.GetInt32(3));
						blocks.Add(block);
					}
					return blocks;
				}
			}
			return new List<BlockInfo>(0);
		}

		/// <summary>
		/// SharedBlock = { ... } is a nested object initializer. It sets PlaintextChecksum on the
		/// SharedBlock that BlockInfo already holds after construction, so that instance must not
		/// be null.
		/// </summary>
		private BlockInfo ConstructIncompleteBlockSource(long checksumPart1, long checksumPart2, long offsetInSourceFile, int plainTextLength, int sourceFileId)
		{
			return new BlockInfo
			{
				OffsetInSource = offsetInSourceFile,
				SharedBlock = 
				{
					PlaintextChecksum = LannotoConverter.MergeChecksum(checksumPart1, checksumPart2)
				},
				PlaintextLength = plainTextLength,
				SourceFileId = sourceFileId
			};
		}

		/// <summary>
		/// Sums lengths over distinct (checksum, length) combinations, so copies of the same block
		/// count once: two 4096-byte rows with checksum A plus a 100-byte row with checksum B give
		/// 4196. On an empty table SUM yields NULL, which arrives as DBNull and becomes 0.
		/// </summary>
		public ulong GetFileCheckSumsSize()
		{
			object totalSize = PrepareSql("SELECT Sum(PlainTextLength) FROM (   SELECT Distinct [PlaintextChecksum1]                  ,[PlaintextChecksum2]                  ,[PlainTextLength]   FROM [FileChecksums] ) ").ExecuteScalar();
			if (totalSize != DBNull.Value)
			{
				return Convert.ToUInt64(totalSize);
			}
			return 0UL;
		}

		protected override uint GetSchemaVersion() => 1;

		protected override Database.DatabaseSchemaItem[] GetSchemaItems() => new[]
		{
			new Database.DatabaseSchemaItem("FileChecksums", "FileChecksums", Database.DatabaseSchemaItemType.Table, "CREATE TABLE FileChecksums ( PlaintextChecksum1 integer NOT NULL, PlaintextChecksum2 integer NOT NULL, OffsetInSource integer NOT NULL, SourceFileID integer NOT NULL,PlainTextLength integer NOT NULL, PRIMARY KEY (PlaintextChecksum1, PlaintextChecksum2, OffsetInSource, SourceFileID) )")
		};
	}
}
