/*
 * Manages one realm's kill list database and a separate cleanup database per raw data file id
 * (RDF), each driven through a DbManager that runs delegates against its database under a
 * deadline, either waiting for the result (InvokeAndWait) or queuing the work (InvokeLater).
 * Initialise must run first, because it starts the kill list manager; RDF managers are started
 * lazily on first use and cached. Every manager opens its database with a transaction already
 * begun. Write operations that need durability go through PerformTransactionOperationWithReturn,
 * which commits when the action says so, rolls back on error and then begins a fresh transaction.
 * Queued adds and sequence updates wait for the next such commit. Dispose commits and stops every
 * manager, logging failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Stores.Contexts;
using Lannoto.Providers.Deduplication.Stores.Databases;

namespace Lannoto.Providers.Deduplication.Providers.KillList
{
	/// <summary>
	///     Manager class for handling dedup kill list operations
	/// </summary>
	public class DedupServiceKillListManager : IDedupServiceKillListManager
	{
		/// <summary>
		/// Used both to build every database path and to tag log messages.
		/// </summary>
		private readonly string realmId;

		/// <summary>
		/// Not started until Initialise calls OpenDbManager, which opens the database and begins
		/// its first transaction.
		/// </summary>
		private readonly DbManager<KillListDatabase> killListDatabaseManager = new DbManager<KillListDatabase>();

		/// <summary>
		/// Keyed by RDF id and filled only by GetCleanupManagerForRdf. Every read or write of this
		/// dictionary happens under a lock on the dictionary itself.
		/// </summary>
		private readonly Dictionary<int, DbManager<RdfCleanupDatabase>> rdfCleanupManagers =
			new Dictionary<int, DbManager<RdfCleanupDatabase>>();

		/// <summary>
		/// Upper bound tested by KillListSizeExceeded; the constructor guarantees it is at least 1.
		/// </summary>
		private readonly ulong maxKillListSize;

		private readonly IConfigurationProvider configurationProvider;

		private readonly ILogProvider logProvider;

		public IKillListPathProvider KillListPathProvider { get; }

		public DedupServiceKillListManager(
			string realmId,
			ulong maxKillListSize,
			IKillListPathProvider killListPathProvider,
			IConfigurationProvider configurationProvider,
			ILogProvider logProvider)
		{
			// An empty realm id is rejected as well as null, since it would produce ambiguous
			// paths.
			if (string.IsNullOrEmpty(realmId))
			{
				throw new ArgumentNullException(nameof(realmId));
			}

			if (killListPathProvider == null)
			{
				throw new ArgumentNullException(nameof(killListPathProvider));
			}

			if (configurationProvider == null)
			{
				throw new ArgumentNullException(nameof(configurationProvider));
			}

			if (logProvider == null)
			{
				throw new ArgumentNullException(nameof(logProvider));
			}

			// Zero is rejected because KillListSizeExceeded compares with >=, and a zero limit
			// would report an empty list as full.
			if (maxKillListSize == 0)
			{
				throw new ArgumentNullException(nameof(maxKillListSize));
			}

			this.realmId = realmId;
			this.maxKillListSize = maxKillListSize;
			this.configurationProvider = configurationProvider;
			KillListPathProvider = killListPathProvider;
			this.logProvider = logProvider;
		}

		/// <summary>
		/// When newRealm is true, the folder must be empty and a missing database file may be
		/// created. When it is false, the file must already exist, or CreateDbIfNotExists throws
		/// error code 002.
		/// </summary>
		public void Initialise(bool newRealm)
		{
			string realmType = newRealm ? "new" : "existing";

			using (logProvider.TraceRegion(this, MethodBase.GetCurrentMethod(), $"Initialising kill list folder for {realmType} realm: {realmId}"))
			{
				//Get the kill list parent folder
				string realmKillListParentFolder = KillListPathProvider.GetRealmKillListFolderPath(realmId);

				//Path to the Kill List DB 
				string dbPath = KillListPathProvider.GetRealmKillListPath(realmId);

				logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Ensuring {realmKillListParentFolder} exists");

				//Log the file list in the realm folder
				logProvider.DebugLogFileList(realmKillListParentFolder, "Listing folders in kill list path");

				// The check runs before any database is opened, so a non-empty folder for a new
				// realm aborts with error code 001. The folder path follows the "|^|" separator.
				if (newRealm && !FolderSearch.IsDirectoryEmpty(realmKillListParentFolder))
				{
					logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"New realm directory : {realmKillListParentFolder} is not empty!");
					throw new Exception("ALTERR_DEDUP_KILLLIST_MANAGER_001" + "|^|" + realmKillListParentFolder);
				}

				//Open the DB manager
				OpenDbManager<KillListDatabase>(killListDatabaseManager, dbPath, "KillListDb", newRealm);
			}
		}

		/// <summary>
		/// Reads the current row count synchronously. For example, with a limit of 1000 and a count
		/// of 1000, this returns true.
		/// </summary>
		public bool KillListSizeExceeded()
		{
			//Get the kill list size 
			ulong killListSize = killListDatabaseManager.InvokeAndWait(
				db => db.GetItemsInKillList(),
				configurationProvider.DedupClientKillListOperationTimeout);

			logProvider.Trace(
				this,
				MethodBase.GetCurrentMethod(),
				$"{realmId} Kill list size : {killListSize:N0}");

			//Check if kill list size is exceeded
			return killListSize >= maxKillListSize;
		}

		public SequenceNoDetails GetSequenceNumbers(
			string clusterId,
			string vmId)
		{
			// Both values come from one delegate on the manager. Item1 is the database's next
			// sequence number, and Item2 is the number stored for this cluster and VM.
			LannotoTuple<long, long> sequenceNos = killListDatabaseManager.InvokeAndWait(
				db => GetSequenceNumbersInternal(db, clusterId, vmId),
				configurationProvider.DedupClientKillListOperationTimeout);

			return new SequenceNoDetails
			{
				CurrentStartSequenceNo = sequenceNos.Item1,
				PreviousStartSequenceNo = sequenceNos.Item2,
			};
		}

		private LannotoTuple<long, long> GetSequenceNumbersInternal(
			KillListDatabase db,
			string clusterId,
			string vmId)
		{
			long nextSequenceNo = db.GetNextSequenceNo();
			long vmSequenceNumber = db.GetVmSequenceNumber(clusterId, vmId);

			return new LannotoTuple<long, long>(nextSequenceNo, vmSequenceNumber);
		}

		/// <summary>
		/// Returns as soon as the add is queued, always with 0. Nothing is committed here, so the
		/// rows sit in the open transaction until a later commit on this manager, such as
		/// SaveKillListData or CommitAllTransactions.
		/// </summary>
		public long AddToKillList(IEnumerable<KillBlock> coll)
		{
			//Invoke the add without wait for faster performance
			killListDatabaseManager.InvokeLater(
				db =>
				{
					db.Add(coll);
				},
				configurationProvider.DedupClientKillListOperationTimeout);

			//0 is output value for now
			return 0L;
		}

		public KillBlockCollection GetBlocks(long startSeqNo, long maxSeqNo, KillBlockBatchDetails batchDetails)
		{
			// StartIndex becomes the skip count for paging. This read does not commit or change
			// the transaction.
			long skip = batchDetails.StartIndex;
			long batch = batchDetails.BatchSize;

			return killListDatabaseManager.InvokeAndWait(
				db => db.GetBlocks(skip, startSeqNo, maxSeqNo, batch),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		public void RemoveBlock(KillBlock block)
		{
			// The action is followed by a commit, so the removal is durable once this returns,
			// along with any queued adds in the same transaction.
			PerformTransactionOperation(
				killListDatabaseManager,
				db => db.Remove(block),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		public void RemoveBlocks(IEnumerable<KillBlock> blocks)
		{
			PerformTransactionOperation(
				killListDatabaseManager,
				db => RemoveBlocksInternal(db, blocks),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		/// <summary>
		/// Returns true so that PerformTransactionOperation commits after the removal.
		/// </summary>
		private bool RemoveBlocksInternal(KillListDatabase db, IEnumerable<KillBlock> blocks)
		{
			db.Remove(blocks);
			return true;
		}

		/// <summary>
		///     Deletes all kill blocks and returns the count of number of kill blocks that was deleted
		/// </summary>
		/// <returns>The number of kill blocks that was deleted</returns>
		public long DeleteAndMoveKillBlocks()
		{
			long nextStartIndex = 0;
			long computedSeqNo = 0;
			// Starting at index 0 with a batch size of long.MaxValue makes one call cover every
			// block. The sequence number passed is 0, and both out values are discarded.
			return DeleteAndMoveKillBlocks(new KillBlockBatchDetails { StartIndex = 0, BatchSize = long.MaxValue }, 0, out nextStartIndex, out computedSeqNo);
		}

		public long DeleteAndMoveKillBlocks(KillBlockBatchDetails batchDetails, long seqNo, out long nextCallStartIndex, out long computedSequenceNo)
		{
			// Returns only the count for this batch. The caller passes nextCallStartIndex back as
			// StartIndex to fetch the next page.
			KillBlockCollection resultCollection = DeleteAndGetKillBlocks(batchDetails, seqNo, out computedSequenceNo);
			nextCallStartIndex = resultCollection.NextStartIndex;
			return resultCollection.KillBlocks.Count;
		}

		public KillBlockCollection DeleteAndGetKillBlocks(KillBlockBatchDetails batchDetails, long seqNo, out long computedSequenceNo)
		{
			long skip = batchDetails.StartIndex;
			long batch = batchDetails.BatchSize;

			// The deletion is committed only when the batch reported available blocks. An empty
			// batch leaves the transaction open and uncommitted.
			LannotoTuple<KillBlockCollection, long> returnObjects = PerformTransactionOperationWithReturn(
				killListDatabaseManager,
				db => DeleteAndGetKillBlocksInternal(db, skip, batch, seqNo),
				configurationProvider.DedupClientKillListOperationTimeout);

			computedSequenceNo = returnObjects.Item2;
			return returnObjects.Item1;
		}

		private LannotoTuple<bool, LannotoTuple<KillBlockCollection, long>> DeleteAndGetKillBlocksInternal(
			KillListDatabase db,
			long skip,
			long batch,
			long inputSeqNo)
		{
			// computedSequenceNo comes from the database call and is carried out through Item2 of
			// the inner tuple.
			KillBlockCollection results = db.DeleteAndGetKillBlocks(skip, batch, inputSeqNo, out long computedSequenceNo);
			return new LannotoTuple<bool, LannotoTuple<KillBlockCollection, long>>(results.BlocksAvailable, new LannotoTuple<KillBlockCollection, long>(results, computedSequenceNo));
		}

		public KillBlockCollection GetBlocksToKillForRdf(int rdfId, KillBlockBatchDetails batchDetails)
		{
			// May create and open this RDF's cleanup database if it is not cached yet.
			DbManager<RdfCleanupDatabase> cleanupDb = GetCleanupManagerForRdf(rdfId);

			long skip = batchDetails.StartIndex;
			long batch = batchDetails.BatchSize;

			// Blocks are read and removed in one step. The removal is committed only when
			// BlocksAvailable is true.
			KillBlockCollection resultCollection = PerformTransactionOperationWithReturn(
				cleanupDb,
				db => GetBlocksToKillForRdfInternal(db, skip, batch),
				configurationProvider.DedupClientKillListOperationTimeout);

			// The returned blocks carry the caller's rdfId, whatever the cleanup database stored
			// for them.
			foreach (KillBlock block in resultCollection.KillBlocks)
			{
				//Explicitly set the rdf id to the input parameters Rdf Id
				block.RawDataFileId = rdfId;
			}

			return resultCollection;
		}

		private LannotoTuple<bool, KillBlockCollection> GetBlocksToKillForRdfInternal(
			RdfCleanupDatabase db,
			long skip,
			long batch)
		{
			KillBlockCollection collection = db.GetAndRemoveBlocks(skip, batch);
			return new LannotoTuple<bool, KillBlockCollection>(collection.BlocksAvailable, collection);
		}

		public void RdfCleanupAddBlocks(IEnumerable<KillBlock> blocks)
		{
			// Blocks with different RawDataFileId values are routed to different databases. For
			// example, ids 3, 3 and 5 give two groups, so two cleanup databases each get one
			// commit.
			IEnumerable<IGrouping<int, KillBlock>> groups = blocks.GroupBy(b => b.RawDataFileId);

			// Group By Processing ensures input data is processed by RawDataFileId. This would result in one transaction per RawDataFileId,
			//making the Dedup Restore Operation more performant.
			foreach (IGrouping<int, KillBlock> group in groups)
			{
				// A group for an unseen RDF id creates that RDF's cleanup database on disk.
				DbManager<RdfCleanupDatabase> cleanupDb = GetCleanupManagerForRdf(group.Key);

				logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Adding blocks to RDF: {group.Key}");

				//Perform add operation in transaction context
				this.PerformTransactionOperation(
					cleanupDb,
					db => this.RdfCleaupAddBlocksInternal(db, group),
					configurationProvider.DedupClientKillListOperationTimeout);
			}
		}

		/// <summary>
		/// Returns true so the add is committed right away for this RDF.
		/// </summary>
		private bool RdfCleaupAddBlocksInternal(RdfCleanupDatabase db, IEnumerable<KillBlock> blocks)
		{
			db.Add(blocks);
			return true;
		}

		public void RdfCleanupRemoveBlocks(IEnumerable<KillBlock> blocks)
		{
			// Grouping works as in RdfCleanupAddBlocks, so each RDF's removals are committed in
			// their own transaction.
			IEnumerable<IGrouping<int, KillBlock>> groups = blocks.GroupBy(b => b.RawDataFileId);
			//Perform remove operation in transaction context
			foreach (IGrouping<int, KillBlock> group in groups)
			{
				DbManager<RdfCleanupDatabase> cleanupDb = GetCleanupManagerForRdf(group.Key);

				logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Removing blocks from RDF: {group.Key}");

				//Perform remove operation in transaction context
				PerformTransactionOperation(
					cleanupDb,
					db => RdfCleanupRemoveBlocks(db, group),
					configurationProvider.DedupClientKillListOperationTimeout);
			}
		}

		/// <summary>
		/// The two deletes commit in separate transactions on separate databases. If the second one
		/// throws, the kill list deletion is already committed.
		/// </summary>
		public void RemoveBlocksForRdf(int rdfId)
		{
			//Perform remove operation in transaction context for the kill blocks table
			PerformTransactionOperation(
				killListDatabaseManager,
				db => DeleteAllKillBlocksForRdf(db, rdfId),
				configurationProvider.DedupClientKillListOperationTimeout);

			//Get the cleanup manager for this Rdf
			DbManager<RdfCleanupDatabase> cleanupDb = GetCleanupManagerForRdf(rdfId);

			logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Removing all blocks from RDF: {rdfId}");

			//Perform remove operation in transaction context for the Rdf kill blocks cache
			PerformTransactionOperation(
				cleanupDb,
				RdfCleanupRemoveAllBlocks,
				configurationProvider.DedupClientKillListOperationTimeout);

			logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"All blocks RDF {rdfId} removed");
		}

		private bool DeleteAllKillBlocksForRdf(KillListDatabase db, int rdfId)
		{
			db.DeleteKillBlocksForRdf(rdfId);
			return true;
		}

		private bool RdfCleanupRemoveAllBlocks(RdfCleanupDatabase db)
		{
			db.RemoveAllBlocks();
			return true;
		}

		private bool RdfCleanupRemoveBlocks(RdfCleanupDatabase db, IEnumerable<KillBlock> blocks)
		{
			db.RemoveBlocks(blocks);
			return true;
		}

		/// <summary>
		///     Commits the pending kill list changes and starts a new transaction
		/// </summary>
		public void SaveKillListData()
		{
			//Perform commit in transaction context
			PerformTransactionOperation(
				killListDatabaseManager,
				// ReSharper disable once UnusedParameter.Local
				db => true,
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		/// <summary>
		/// Queued, not committed. The update becomes durable with the next commit on the kill list
		/// manager.
		/// </summary>
		public void UpdateVmSequenceNumber(string clusterId, string vmId, long seqNo)
		{
			killListDatabaseManager.InvokeLater(
				db => db.UpdateSequenceNumber(clusterId, vmId, seqNo),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		/// <summary>
		/// Queued like UpdateVmSequenceNumber, and durable only after a later commit.
		/// </summary>
		public void RemoveVmSequenceNumber(string clusterId, string vmId)
		{
			killListDatabaseManager.InvokeLater(
				db => db.RemoveVm(clusterId, vmId),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		public IList<LannotoTuple<string, string>> GetActiveVms(TimeSpan activeSince)
		{
			// activeSince is passed straight to the database, which decides how the window is
			// applied.
			return killListDatabaseManager.InvokeAndWait(
				db => db.GetActiveVms(activeSince),
				configurationProvider.DedupClientKillListOperationTimeout);
		}

		/// <summary>
		///     Gets the <see cref="DbManager{RdfCleanupDatabase}"/> managing the specified RDF
		/// </summary>
		/// <param name="rdf"></param>
		/// <returns></returns>
		private DbManager<RdfCleanupDatabase> GetCleanupManagerForRdf(int rdf)
		{
			// The lock is held across opening the database, so a given RDF is never opened twice.
			// Concurrent first requests for other RDFs wait meanwhile. For example, RDF 7 gets the
			// manager name "Rdf_007_CleanupDb".
			DbManager<RdfCleanupDatabase> result;

			lock (rdfCleanupManagers)
			{
				if (!rdfCleanupManagers.TryGetValue(rdf, out result))
				{
					string dbPath = KillListPathProvider.GetRealmRdfKillListPath(realmId, rdf);
					result = new DbManager<RdfCleanupDatabase>();
					// canCreate is true, so a missing cleanup file is created rather than
					// reported.
					OpenDbManager(result, dbPath, $"Rdf_{rdf:D3}_CleanupDb", true);
					rdfCleanupManagers.Add(rdf, result);
				}
			}

			return result;
		}

		/// <summary>
		///     Safely stops a dbManager without raising an exception
		/// </summary>
		/// <param name="manager"></param>
		/// <param name="deadline"></param>
		private void SafeStopDbManager<T>(DbManager<T> manager, Deadline deadline)
			where T : Database
		{
			try
			{
				// Commits pending work without starting a new transaction, since the manager is
				// about to stop.
				CommitTransaction(manager, false, false);

				manager?.Stop(deadline);
			}
			catch (Exception ex)
			{
				logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to stop current manager", ex);
			}
		}

		/// <summary>
		/// Each manager is stopped inside its own try, so one failure does not prevent the others
		/// from stopping.
		/// </summary>
		private void SafeStopRdfManagers(Deadline deadline)
		{
			lock (rdfCleanupManagers)
			{
				foreach (DbManager<RdfCleanupDatabase> manager in rdfCleanupManagers.Values)
				{
					SafeStopDbManager(manager, deadline);
				}
			}
		}

		/// <summary>
		///     Ensures the database file exists on disk, and if not, creates it.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="dbPath"></param>
		private void CreateDbIfNotExists<T>(string dbPath, bool canCreate)
			where T : Database
		{
			// The file is created by opening a throwaway instance with OpenOrCreate and disposing
			// it. The manager later reopens the file with FileMode.Open.
			if (!FileOp.Exists(dbPath))
			{
				if (canCreate)
				{
					// Relies on T having a constructor that takes (string path, ILogProvider);
					// otherwise Activator throws.
					T db = (T)Activator.CreateInstance(typeof(T), dbPath, logProvider);
					try
					{
						db.Open(FileMode.OpenOrCreate);
					}
					finally
					{
						(db as IDisposable)?.Dispose();
					}
				}
				else
				{
					// Error code 002, with the path after the "|^|" separator, signals a missing
					// file where creation was not allowed.
					throw new Exception("ALTERR_DEDUP_KILLLIST_MANAGER_002" + "|^|" + dbPath);
				}
			}
		}

		private bool OpenDbManager<T>(
			DbManager<T> manager,
			string dbPath,
			string name,
			bool canCreate)
			where T : Database
		{
			// An already started manager is left untouched and false is returned, so repeated
			// calls do not reopen the database.
			if (!manager.IsStarted)
			{
				CreateDbIfNotExists<T>(dbPath, canCreate);

				manager.Start(
					name,
					dbPath,
					configurationProvider.BufferDegreeOfParallelism,
					logProvider,
					db =>
					{
						// Each manager's database begins life inside a transaction. The commit
						// paths rely on this, since they commit the current transaction and then
						// begin the next one.
						db.Open(FileMode.Open);
						db.BeginTransaction();
					},
					configurationProvider.DedupDbQueryTimeout);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Errors are caught inside the delegate and returned, then rethrown on the calling thread
		/// after InvokeAndWait. A failed commit is rolled back first.
		/// </summary>
		private void CommitTransaction<T>(DbManager<T> manager, bool openNewTransaction, bool failIfNoTransaction = true)
			where T : Database
		{
			logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Committing manager");

			// Uses the close timeout rather than the kill list operation timeout, since this also
			// runs during shutdown.
			Deadline d = configurationProvider.DedupDbCloseTimeout;

			Exception commitException = manager.InvokeAndWait(
				db =>
				{
					Exception exception = null;

					try
					{
						//Commit the transaction
						db.CommitTransaction(true);
					}
					catch (Exception ex)
					{
						logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception while performing DB operation", ex);
						try
						{
							db.RollbackTransaction();
						}
						catch (Exception rollbackException)
						{
							logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to rollback transaction", rollbackException);
						}

						exception = ex;
					}
					finally
					{
						try
						{
							if (openNewTransaction)
							{
								//Start a new transaction
								db.BeginTransaction();
							}
						}
						catch (Exception ex)
						{
							// The commit error takes precedence. A failure to begin the next
							// transaction is reported only if the commit itself succeeded.
							exception = exception ?? ex;
							logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to start new transaction", ex);
						}
					}

					return exception;
				},
				d);

			if (commitException != null)
			{
				throw commitException;
			}

			logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Committed manager");
		}

		/// <summary>
		/// The kill list is committed first, then each RDF database. The first exception stops the
		/// remaining commits.
		/// </summary>
		public void CommitAllTransactions(bool openNewAfterCommit)
		{
			//Commit the transaction
			CommitTransaction(killListDatabaseManager, openNewAfterCommit);


			lock (rdfCleanupManagers)
			{
				foreach (DbManager<RdfCleanupDatabase> cmdb in rdfCleanupManagers.Values)
				{
					CommitTransaction(cmdb, openNewAfterCommit);
				}
			}
		}

		private void PerformTransactionOperation<T>(
			DbManager<T> dbManager,
			Func<T, bool> dbAction,
			Deadline deadline)
			where T : Database
		{
			// Adapts a bool-returning action to the tuple form, with a null result, so both paths
			// share one commit and rollback routine.
			PerformTransactionOperationWithReturn<Object, T>(
				dbManager,
				db => new LannotoTuple<bool, object>(dbAction(db), null),
				deadline);
		}

		private TR PerformTransactionOperationWithReturn<TR, TDb>(
			DbManager<TDb> dbManager,
			Func<TDb, LannotoTuple<bool, TR>> dbAction, Deadline deadline)
			where TDb : Database
		{
			LannotoTuple<Exception, TR> operationOutcome = dbManager.InvokeAndWait(
				db =>
				{
					Exception exception = null;
					bool commitTransaction = false;
					TR result = default(TR);

					try
					{
						LannotoTuple<bool, TR> tuple = dbAction(db);
						commitTransaction = tuple.Item1;
						result = tuple.Item2;

						// Item1 is the action's decision to commit. When it is false, the changes
						// stay pending in the open transaction.
						if (commitTransaction)
						{
							//Commit the transaction
							db.CommitTransaction(true);
						}
					}
					catch (Exception ex)
					{
						logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Exception while performing DB operation", ex);
						try
						{
							db.RollbackTransaction();
							// After a successful rollback, the flag is set so the finally block
							// begins a new transaction. If rollback fails, no new transaction is
							// started.
							commitTransaction = true;
						}
						catch (Exception rollbackException)
						{
							logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to rollback transaction", rollbackException);
						}

						exception = ex;
					}
					finally
					{
						try
						{
							if (commitTransaction)
							{
								//Start a new transaction
								db.BeginTransaction();
							}
						}
						catch (Exception ex)
						{
							// The action's or commit's error is kept in preference to a later
							// BeginTransaction failure.
							exception = exception ?? ex;
							logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to start new transaction", ex);
						}
					}

					return new LannotoTuple<Exception, TR>(exception, result);
				},
				deadline);

			// The exception is rethrown outside the delegate, so the caller sees the database
			// error directly.
			if (operationOutcome.Item1 != null)
			{
				throw operationOutcome.Item1;
			}

			return operationOutcome.Item2;
		}

		public void Dispose()
		{
			// The kill list manager is stopped before the RDF managers, and all share one close
			// deadline.
			logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Disposing {realmId}");

			Deadline d = configurationProvider.DedupDbCloseTimeout;
			SafeStopDbManager(killListDatabaseManager, d);
			SafeStopRdfManagers(d);

			logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Disposed {realmId}");
		}
	}
}
