/*
 * SQLite database, schema version 2 with one table, listing blocks that are no longer used.
 * AttachAndInsertBlocksToDelete fills it by attaching a lifespan database and copying matching
 * rows inside one transaction. GetUnusedBlocks then reads every row back as a BlockInfo.
 */
namespace Lannoto.Store.Databases {
	using System.Data;
	using System.Data.SQLite;
	using System.Collections.Generic;
	using System;
	using Lannoto.Common.Tracing;
	using Lannoto.Common.Utils;
	using Lannoto.Store.Databases.Blocks;
	using Lannoto.Store.Utils;
	using Lannoto.Store.Contracts.Blocks;
	using Lannoto.Common.ThinDB;
	using Lannoto.Common.DataTransfer.Core;

	public class UnusedBlocksDatabase: Database {        
		private const int CurrentVersion = 2;
		public UnusedBlocksDatabase(string path) : base(path) {
		}
		/// <summary>
		/// Iterator method: the query runs and the reader opens only when enumeration starts, and
		/// the reader stays open until enumeration ends or the enumerator is disposed.
		/// </summary>
		public IEnumerable<BlockInfo> GetUnusedBlocks() {
			var cmd = PrepareSql("SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress FROM unusedblocks");
			using (SQLiteDataReader reader = cmd.ExecuteReader(CommandBehavior.SingleResult)) {
				while (reader.Read()) {
					// The checksum is stored as two 64-bit columns and merged back into one array,
					// which both SharedBlock and Location reference.
					byte[] plaintextChecksum = Converter.MergeChecksum(reader.GetInt64(0), reader.GetInt64(1));
					yield return new BlockInfo() {
						SharedBlock = {
							PlaintextChecksum = plaintextChecksum,
							Location = new PPFBlockLocation(){
								PPFId = reader.GetInt32(2),
								PlaintextChecksum = plaintextChecksum,
								Address = BlockAddressSerializer.Deserialize(reader.GetFieldValue<byte[]>(3))
							}
						}
					};
				}
			}
		}
		/// <summary>
		/// A null or empty path throws before anything is attached.
		/// </summary>
		public void AttachAndInsertBlocksToDelete(string lifespanPath) {
			if (string.IsNullOrEmpty(lifespanPath)) {
				throw new ArgumentException("Lifepan path provided is not valid: lifespanPath");
			}
			using( IReleasable attachLifespanRef = AttachDatabase(lifespanPath, "LIFESPAN")) {
				// These flags make the finally block commit only after the insert succeeds. An
				// exception after BeginTransaction rolls back, and one thrown by BeginTransaction
				// itself skips both.
				bool isTransactionStarted = false;
				bool commit = false;
				try {
					BeginTransaction();
					isTransactionStarted = true;
					// Copies only rows whose FirstUsed exceeds LastUsed. The table has no key
					// constraint, so a second call inserts the same rows again.
					var cmd = PrepareSql("INSERT INTO main.unusedblocks (PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress) SELECT PlaintextChecksum1, PlaintextChecksum2, PPFId, BlockAddress FROM LIFESPAN.Lifespan WHERE FirstUsed > LastUsed");
					int count = cmd.ExecuteNonQuery();
					Tracer.Info($"{count} blocks inserted in UnusedBlocksDatabase from lifespanDB {lifespanPath}", this, "AttachAndInsertBlocksToDelete");
					commit = true;
				} finally {
					if (isTransactionStarted) {
						if (commit) {
							CommitTransaction(true);
						} else {
							RollbackTransaction();
						}
					}
				}
				// Reached only on success; after an exception only the using block's dispose runs.
				attachLifespanRef.Release();
			}
		}
		protected override uint GetSchemaVersion() {
			return CurrentVersion;
		}
		protected override DatabaseSchemaItem[] GetSchemaItems() {
			return new DatabaseSchemaItem[] {
				new DatabaseSchemaItem(
					"unusedblocks", //Name
					"unusedblocks",//table
					DatabaseSchemaItemType.Table, $@"CREATE TABLE unusedblocks ({nameof(BlockInfo.SharedBlock.PlaintextChecksum)}1 INTEGER NOT NULL, {nameof(BlockInfo.SharedBlock.PlaintextChecksum)}2 INTEGER NOT NULL, {nameof(PPFBlockLocation.PPFId)} INTEGER NOT NULL, {"BlockAddress"} VARBINARY NOT NULL)")
			};
		}
	}
}
