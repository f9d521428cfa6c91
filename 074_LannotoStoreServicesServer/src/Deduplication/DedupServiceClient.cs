/*
 * Runs one deduplication session for a single store and realm, sending block lookups, tracking and
 * untracking to a HashDB that it gets from the DeduplicationManager. StartSession must come first:
 * it sets the ids and the hash db, and most public methods throw while either id is still empty.
 * StopSession drains any free-space untracking, hands the hash db to the manager for a later save,
 * and clears the state. If the hash db throws a CorruptedStateException, the code resets the hash
 * db and marks the realm as needing a rebuild instead of passing the error on. Free-space
 * untracking is a producer/consumer pipeline: callers push interval arrays into a bounded queue, a
 * long-running task batches them and deletes matching hash records, and completion closes the
 * queue and joins that task.
 */
using System;
using Lannoto.Common.Tracing.Contexts;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Settings;
using Lannoto.Store.Services.Server.Traces;
namespace Lannoto.Store.Services.Server.Deduplication
{
	/// <summary>
	/// Caught by the service methods below as the signal that the hash db is corrupt; each handler
	/// resets the hash db and flags the realm for rebuild rather than rethrowing.
	/// </summary>
	public class CorruptedStateException : Exception
	{
		public CorruptedStateException(string message) : base(message) {}
	}

	/// <summary>
	/// Holds per-session mutable state with no locking, except the counter that guards the
	/// free-space untracking calls, so one instance serves one session at a time.
	/// </summary>
	internal class DedupServiceDirect : IDeduplicationService
	{
		private readonly DeduplicationManager deduplicationManager;
		private readonly ITraceSource Tracer = ServiceTracing.Tracer;
		/// <summary>
		/// Guid.Empty in either id means no session is active; StopSession puts both back to empty.
		/// </summary>
		public Guid realmId;
		public Guid storeId;
		private readonly IServiceSettings serviceSettings;
		/// <summary>
		/// Set by StartSession and set to null by StopSession after it is passed to the manager.
		/// </summary>
		private HashDB hashDb;
		public readonly int UntrackByFreeSpaceMaxBatch;
		public readonly int UntrackByFreeSpaceBatchCollectionSize;
		public readonly TimeSpan LongCallTimeout;


		public bool ParanoidEnabled { get { return true; } }

		public DedupServiceDirect(IServiceSettings serviceSettings, DeduplicationManager dedupManager)
		{
			this.serviceSettings = serviceSettings;
			this.deduplicationManager = dedupManager;

			UntrackByFreeSpaceMaxBatch = serviceSettings.DedupSvcDirect_UntrackByFreeSpaceMaxBatch;
			LongCallTimeout = serviceSettings.LongCallTimeout;
			// Bounds the interval queue at one array per 256 allowed intervals, so a max batch of
			// 25600 lets 100 arrays wait. BlockingCollection needs a positive bound, so the max
			// batch setting must be at least 256.
			UntrackByFreeSpaceBatchCollectionSize = UntrackByFreeSpaceMaxBatch / 256;
		}

		/// <summary>
		/// Can be called only once until StopSession clears the ids; it rejects empty ids so the
		/// empty-id checks elsewhere stay meaningful.
		/// </summary>
		public void StartSession(Guid storeId, Guid realmId, Guid operationId)
		{
			using (new ScopedTraceSource(this.Tracer))
			{
				if (this.storeId != Guid.Empty || this.realmId != Guid.Empty)
				{
					throw new InvalidOperationException("StartSession was already called");
				}

				if (storeId == Guid.Empty)
				{
					throw new ArgumentException("Store ID is required");
				}

				if (realmId == Guid.Empty)
				{
					throw new ArgumentException("Realm ID is required");
				}

				this.realmId = realmId;
				this.storeId = storeId;
				this.hashDb = this.deduplicationManager.CreateOrGetHashDB(realmId, out _);
			}
		}

		/// <summary>
		/// Returns the hash db's match for the checksum. It throws if the realm already needs a
		/// rebuild, and returns null after it detects corruption, so callers must handle a null
		/// result.
		/// </summary>
		public BlockDedup LookupBlock(byte[] plaintextChecksum, CancellationToken cancellationToken)
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State store id : " + this.storeId + ", realm id : " + this.realmId);
			}

			if (this.deduplicationManager.IsRebuildRequired(this.realmId, false))
			{
				this.Tracer.Fatal("Rebuild Required - Lookup failed", this, nameof(LookupBlock));
				this.Tracer.Fatal("RealmIdGuid: " + this.realmId, this, nameof(LookupBlock));
				throw new DedupServiceException("RealmRebuildRequired");
			}
			try
			{
				return this.hashDb.LookupBlock(plaintextChecksum);
			}
			catch (CorruptedStateException cse)
			{
				this.Tracer.Warn("Failed block lookup as the hash db is in a corrupted state", cse, this, nameof(LookupBlock));
				// The realm is flagged for rebuild after the reset, so later calls fail the
				// rebuild check instead of using the emptied hash db.
				this.hashDb?.Reset();
				RealmMapping mapping = this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, true);
				this.deduplicationManager.SetRebuildRequired(mapping);

				return null;
			}
			catch (Exception e)
			{
				this.Tracer.Fatal("Lookup block failed; RealmId: " + this.realmId + ", StoreId: " + this.storeId + ", PlaintextChecksum: " + plaintextChecksum, e, this, nameof(LookupBlock) );
				throw;
			}
		}

		/// <summary>
		/// Updates the realm's last access time and then asks the manager to save the realm
		/// mapping; a false result from the save becomes a DedupServiceException that carries both
		/// ids.
		/// </summary>
		public void SaveData()
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State store id : " + this.storeId + ", realm id : " + this.realmId);
			}

			this.deduplicationManager.UpdateLastAccess(this.realmId);
			this.Tracer.Info( "Starting save of Realm: " + this.realmId, this, nameof(SaveData));
			RealmMapping mapping = this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, false);
			this.Tracer.Info("Getting RealmMapping Lock of realm: " + this.realmId, this, nameof(SaveData));
			if (!this.deduplicationManager.SaveRealmData(mapping, null))
			{
				throw new DedupServiceException("UnableToSaveMappingDataForRealm",
												this.realmId.ToString(), this.storeId.ToString());
			}

			this.Tracer.Info("Finished Saving Realms Data", this, nameof(SaveData));
		}

		/// <summary>
		/// Blocks until the background untracker has joined: each attempt waits up to
		/// LongCallTimeout and the loop repeats until the join succeeds, so a stuck task keeps this
		/// method from returning.
		/// </summary>
		public void StopSession()
		{
			this.Tracer.Info("Stopping session, Realm Id: " + this.realmId + ", Store Id: " + this.storeId, this, nameof(StopSession));
			while (!this.UntrackBlocksByFreeSpaceCompleteCore());

			// The hash db is queued for saving rather than saved here, and the field is cleared
			// afterwards, so this session no longer touches it.
			if (hashDb != null)
			{
				deduplicationManager.AddHashDbToPendingSave(realmId, hashDb);
			}

			this.realmId = Guid.Empty;
			this.storeId = Guid.Empty;
			this.hashDb = null;
			this.Tracer.Info("Session Stopped", this, nameof(StopSession));
		}

		/// <summary>
		/// The rebuilding flag goes to the rebuild check, so tracking during a rebuild is not
		/// rejected by that check. On corruption the blocks after the failing one are skipped and
		/// no exception reaches the caller. Any other error is logged and rethrown.
		/// </summary>
		public void TrackBlocks(IEnumerable<TrackBlockInfo> blocks, bool rebuilding = false)
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State Store Id : " + this.storeId + ", Realm Id : " + this.realmId);
			}

			RealmMapping mapping = this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, true);

			if (this.deduplicationManager.IsRebuildRequired(mapping, rebuilding))
			{
				this.Tracer.Fatal("Rebuild Required - Track block failed", this, nameof(TrackBlocks));
				this.Tracer.Fatal("RealmId: " + this.realmId, this, nameof(TrackBlocks));
				throw new DedupServiceException("RealmRebuildRequired");
			}

			TrackBlockInfo failedBlock = null;
			try
			{
				foreach (var block in blocks)
				{
					// Remembers the block in progress so the generic handler can log the block
					// that failed.
					failedBlock = block;
					this.hashDb.TrackBlock(block);
				}
			}
			catch (CorruptedStateException)
			{
				this.Tracer.Warn("Hashdb corruption detected. Resetting Hashdb", this, nameof(TrackBlocks));
				this.hashDb?.Reset();
				this.deduplicationManager.SetRebuildRequired(mapping);
			}
			catch (Exception e)
			{
				this.Tracer.Fatal("Track Block Failed", e, this, nameof(TrackBlocks));
				this.Tracer.Fatal("RealmId: " + this.realmId, this, nameof(TrackBlocks));
				this.Tracer.Fatal("StoreId: " + this.storeId, this, nameof(TrackBlocks));
				if (failedBlock != null)
					this.Tracer.Info("Block", failedBlock, this, nameof(TrackBlocks));
				throw;
			}
		}

		/// <summary>
		/// Wraps a single block in an array so it goes through the same checks and error handling
		/// as a batch.
		/// </summary>
		public void TrackBlock(TrackBlockInfo block, bool rebuilding = false)
		{
			this.TrackBlocks(new[] { block }, rebuilding);
		}

		/// <summary>
		/// Removes only the record that matches both the checksum and the exact file location.
		/// Unlike TrackBlocks, every failure here, corruption or not, resets the hash db and flags
		/// a rebuild without rethrowing.
		/// </summary>
		public void UntrackBlock(byte[] plaintextChecksum, BlockLocation blockLocation)
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State, store id : " + this.storeId + ", realm id : " + this.realmId);
			}

			// Throws InvalidCastException before the try if the location is not a
			// FolderBlockLocation.
			FolderBlockLocation location = (FolderBlockLocation)blockLocation;
			RealmMapping mapping = this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, true);

			this.deduplicationManager.CheckRealmMappingsRequiresSave(mapping);

			if (this.deduplicationManager.IsRebuildRequired(mapping, false))
			{
				this.Tracer.Fatal("Rebuild Required - Track block failed", this, nameof(UntrackBlock));
				this.Tracer.Fatal("RealmIdGuid: " + this.realmId, this, nameof(UntrackBlock));
				throw new DedupServiceException("RealmRebuildRequired");
			}

			try
			{
				// The checked cast sits inside the try, so a RawDataFileId above 65535 throws
				// OverflowException into the generic handler, which resets the hash db.
				this.hashDb.UntrackBlockExact(plaintextChecksum, checked((ushort)location.RawDataFileId),
					location.RawDataFileOffset);
			}
			catch (CorruptedStateException)
			{
				this.Tracer.Warn("Hashdb corruption detected. Resetting hashdb", this, nameof(UntrackBlock));
				this.hashDb.Reset();
				this.deduplicationManager.SetRebuildRequired(mapping);
			}
			catch (Exception e)
			{
				this.Tracer.Warn("Untrack Exact failed", this, nameof(UntrackBlock));
				this.Tracer.Warn("RealmIdGuid: " + this.realmId, this, nameof(UntrackBlock));
				this.Tracer.Warn("Checksum: " + Convert.ToBase64String(plaintextChecksum), this, nameof(UntrackBlock));
				this.Tracer.Warn("RawDataFileId: " + location.RawDataFileId, this, nameof(UntrackBlock));
				this.Tracer.Warn("RawDataFileOffset: " + location.RawDataFileOffset, this, nameof(UntrackBlock));
				this.Tracer.Warn("Untrack exact failed", e, this, nameof(UntrackBlock));
				this.hashDb.Reset();
				this.deduplicationManager.SetRebuildRequired(mapping);
			}
		}

		/// <summary>
		/// Binary search over half-open ranges [Offset, Offset+Length); it is correct only if the
		/// list is sorted by Offset and the ranges do not overlap. Example with ranges (0,10) and
		/// (20,5): offset 22 takes pivot 1, and 22 is at least 20 and below 25, so true. Offset 15
		/// takes pivot 1, is below 20, so max becomes 1; pivot 0 ends at 10, which is not past 15,
		/// so min becomes 1 and the search returns false.
		/// </summary>
		private static bool AnyIntervalContainsOffset(List<LongInterval> sortedIntervals, long offset)
		{
			int min = 0, max = sortedIntervals.Count;
			while (min < max)
			{
				int pivot = (min + max) / 2;
				var interval = sortedIntervals[pivot];

				if (offset < interval.Offset)
				{
					max = pivot;
				}
				else if (interval.Offset + interval.Length <= offset)
				{
					min = pivot + 1;
				}
				else
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Consumer loop that runs until the queue is completed and empty. It waits up to 5 seconds
		/// for the first array of a batch and only 100 ms for the next ones, so a batch closes at a
		/// short pause or once it reaches the max size.
		/// </summary>
		private void UntrackByFsTask()
		{
			var intervalBatch = new List<LongInterval>();
			TimeSpan timeout = TimeSpan.FromMilliseconds(5000);
			TimeSpan timeoutIncremental = TimeSpan.FromMilliseconds(100);

			while (!intervalBuffer.IsCompleted)
			{
				TimeSpan thisTimeout = timeout;

				LongInterval[] thisIntervals;
				// The size check runs before each array is added, so a batch can exceed
				// UntrackByFreeSpaceMaxBatch by up to one array's length.
				while (intervalBatch.Count < UntrackByFreeSpaceMaxBatch &&
					intervalBuffer.TryTake(out thisIntervals, thisTimeout))
				{
					intervalBatch.AddRange(thisIntervals);
					thisTimeout = timeoutIncremental;
				}

				if (intervalBatch.Count > 0)
				{
					Tracer.Info($"Untracking blocks for {intervalBatch.Count} free space chunks", this, nameof(UntrackByFsTask));

					try
					{
						// Deletes only records in the RDF fixed for this run whose offset lies
						// inside any interval of the batch.
						hashDb.DeleteWhere(record =>
						{
							if (HashDB.RdfIdFromRecord(record) != untrackByFsRdfId) return false;

							var (rdfOffset, _) = HashDB.RdfOffsetAndSanityCheckedFromRecord(record);
							return AnyIntervalContainsOffset(intervalBatch, rdfOffset);
						});
					}
					catch (Exception e)
					{
						this.Tracer.Fatal("Untrack by free space failed, RealmIdGuid: " + this.realmId, e, this, nameof(UntrackByFsTask));
						this.hashDb?.Reset();
						this.deduplicationManager.SetRebuildRequired(this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, true));
					}

					intervalBatch.Clear();
				}
			}
		}

		/// <summary>
		/// Returns false only when the bounded queue stays full for LongCallTimeout. TryAdd on a
		/// queue that has already been completed throws InvalidOperationException, which the
		/// generic handler turns into a reset and a rebuild flag, and then the method still returns
		/// true.
		/// </summary>
		private bool UntrackBlocksByFreeSpaceCore(RealmMapping mapping, LongInterval[] freeSpaceIntervals)
		{
			try
			{
				if (!intervalBuffer.TryAdd(freeSpaceIntervals, LongCallTimeout))
				{
					return false;
				}
			}
			catch (CorruptedStateException)
			{
				this.Tracer.Warn("Hashdb corruption detected. Resetting Hashdb", this, nameof(UntrackBlocksByFreeSpaceCore));
				this.hashDb.Reset();
				this.deduplicationManager.SetRebuildRequired(mapping);
			}
			catch (Exception e)
			{
				this.Tracer.Fatal("RealmIdGuid: " + this.realmId, this, nameof(UntrackBlocksByFreeSpaceCore));
				this.Tracer.Fatal("StoreId: " + this.storeId, this, nameof(UntrackBlocksByFreeSpaceCore));
				this.Tracer.Fatal("Setting RebuildRequired", e, this, nameof(UntrackBlocksByFreeSpaceCore));
				this.hashDb.Reset();
				this.deduplicationManager.SetRebuildRequired(mapping);
			}

			return true;
		}

		/// <summary>
		/// Created for each RDF run by UntrackBlocksByFreeSpace and cleared only after the
		/// untracker task joins.
		/// </summary>
		private BlockingCollection<LongInterval[]> intervalBuffer;
		private Task untrackByFsTask = null;
		/// <summary>
		/// Holds intervals that could not be queued; the caller must resend them by passing null,
		/// before any new intervals.
		/// </summary>
		private LongInterval[] pendingFsIntervals = null;
		private int untrackBlocksByFreeSpaceConcurrency = 0;
		/// <summary>
		/// Zero means no untracking run is active, which is why an rdfId of 0 is rejected.
		/// </summary>
		private int untrackByFsRdfId = 0;

		/// <summary>
		/// The first call fixes the RDF and starts the background task; later calls must use the
		/// same RDF until completion. A false result means the queue stayed full: the intervals are
		/// kept, and a retry with null intervals queues them. For example, a call (7, a) returns
		/// false, then a call (7, null) retries a, while a call (7, b) in between throws.
		/// </summary>
		public bool UntrackBlocksByFreeSpace(int rdfId, LongInterval[] freeSpaceIntervals)
		{
			if (storeId == Guid.Empty || realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State store id : " + this.storeId + ", realm id : " + this.realmId);
			}

			// A second caller that enters while another call runs sees a count of 2 and throws;
			// the finally block undoes every increment, including the rejected ones.
			int concurrencyNow = Interlocked.Increment(ref untrackBlocksByFreeSpaceConcurrency);
			try
			{
				if (concurrencyNow != 1)
				{
					throw new NotSupportedException("Concurrency not supported (" + concurrencyNow + ")");
				}

				RealmMapping mapping = deduplicationManager.GetRealmMappingThreadSafe(realmId, true);
				deduplicationManager.CheckRealmMappingsRequiresSave(mapping);

				// While a rebuild is pending, the intervals are dropped and the call reports
				// success, so callers do not retry.
				if (deduplicationManager.IsRebuildRequired(mapping, false))
				{
					Tracer.Warn("Rebuild Required - Ignoring untrack", this, nameof(UntrackBlocksByFreeSpace));
					return true;
				}

				if (untrackByFsRdfId == 0)
				{
					if (rdfId == 0)
					{
						throw new InvalidOperationException("Got batch with RDF ID " + rdfId);
					}

					Tracer.Info("Untracking blocks for RDF " + rdfId, this, nameof(UntrackBlocksByFreeSpace));

					untrackByFsRdfId = rdfId;
					intervalBuffer = new BlockingCollection<LongInterval[]>(UntrackByFreeSpaceBatchCollectionSize);
					untrackByFsTask = Task.Factory.StartNew(UntrackByFsTask, TaskCreationOptions.LongRunning);
				}
				else if (rdfId != untrackByFsRdfId)
				{
					throw new InvalidOperationException("RDF ID changed from " + untrackByFsRdfId + " to " + rdfId);
				}

				if (freeSpaceIntervals == null)
				{
					if (pendingFsIntervals == null)
					{
						throw new ArgumentNullException(nameof(freeSpaceIntervals), "Free space intervals are required");
					}
					freeSpaceIntervals = pendingFsIntervals;
					pendingFsIntervals = null;
				}
				else if (pendingFsIntervals != null)
				{
					throw new InvalidOperationException("There is a pending call to " + nameof(UntrackBlocksByFreeSpace));
				}

				// An empty array counts as done without being queued.
				if (freeSpaceIntervals.Length == 0 || UntrackBlocksByFreeSpaceCore(mapping, freeSpaceIntervals))
				{
					return true;
				}

				pendingFsIntervals = freeSpaceIntervals;
				return false;
			}
			finally
			{
				Interlocked.Decrement(ref untrackBlocksByFreeSpaceConcurrency);
			}
		}

		/// <summary>
		/// Closing the queue lets the consumer drain what is left and then exit. If the join times
		/// out, the method returns false and keeps the buffer, so a later call waits again; state
		/// is reset only after the join, which allows a new RDF run.
		/// </summary>
		private bool UntrackBlocksByFreeSpaceCompleteCore()
		{
			bool success = true;

			if (intervalBuffer != null)
			{
				intervalBuffer.CompleteAdding();

				if (untrackByFsTask != null)
				{
					Tracer.Info("Joining untracker task", this, nameof(UntrackBlocksByFreeSpaceCompleteCore));

					if (untrackByFsTask.Wait(LongCallTimeout))
					{
						Tracer.Info("Untrack task joined", this, nameof(UntrackBlocksByFreeSpaceCompleteCore));
						untrackByFsTask = null;
					}
					else
					{
						Tracer.Info("Untrack task is still running", this, nameof(UntrackBlocksByFreeSpaceCompleteCore));
						success = false;
					}
				}

				if (untrackByFsTask == null)
				{
					intervalBuffer = null;
					pendingFsIntervals = null;
					untrackByFsRdfId = 0;
				}
			}

			return success;
		}

		/// <summary>
		/// Refuses to finish while intervals are waiting to be resent, because closing the queue
		/// would make that resend fail.
		/// </summary>
		public bool UntrackBlocksByFreeSpaceComplete()
		{
			int concurrencyNow = Interlocked.Increment(ref untrackBlocksByFreeSpaceConcurrency);
			try
			{
				if (concurrencyNow != 1)
				{
					throw new NotSupportedException("Concurrency not supported (" + concurrencyNow + ")");
				}

				if (pendingFsIntervals != null)
				{
					throw new InvalidOperationException("There is a pending call to " + nameof(UntrackBlocksByFreeSpace));
				}

				return UntrackBlocksByFreeSpaceCompleteCore();
			}
			finally
			{
				Interlocked.Decrement(ref untrackBlocksByFreeSpaceConcurrency);
			}
		}

		/// <summary>
		/// If the realm is mid-rebuild, sleeps once for the configured timeout and returns the
		/// second answer, whatever that state is.
		/// </summary>
		public RebuildState CheckRealmRebuildStatus(bool canPerformRebuild)
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State Store id : " + this.storeId + ", Realm id : " + this.realmId);
			}

			RebuildState state = deduplicationManager.CheckRealmRebuildStatus(realmId, canPerformRebuild);
			if (state == RebuildState.Rebuilding)
			{
				Thread.Sleep(serviceSettings.DedupSvc_WaitToForRebuildStateTimeout);
				state = deduplicationManager.CheckRealmRebuildStatus(realmId, canPerformRebuild);
			}

			return state;
		}

		/// <summary>
		/// Takes the mapping's lock around the last-access update and the state change passed
		/// NotRebuilding and Rebuilding. A missing mapping is only logged.
		/// </summary>
		public void RebuildCompleted()
		{
			if (this.storeId == Guid.Empty || this.realmId == Guid.Empty)
			{
				throw new InvalidOperationException("Invalid State Store id : " + this.storeId + ", Realm id : " + this.realmId);
			}
			this.Tracer.Info("Getting RealmMapping: " + realmId, this, nameof(RebuildCompleted));
			RealmMapping realmMapping = this.deduplicationManager.GetRealmMappingThreadSafe(this.realmId, false);
			this.Tracer.Info("Getting RealmMapping Lock: " + realmId, this, nameof(RebuildCompleted));
			if (realmMapping != null)
			{
				lock (realmMapping)
				{
					try
					{
						this.deduplicationManager.UpdateLastAccess(realmMapping);

						this.deduplicationManager.ChangeMappingState(realmMapping, RebuildState.NotRebuilding, RebuildState.Rebuilding);
						this.Tracer.Info("Realm ID " + this.realmId + " Rebuild Completed", this, nameof(RebuildCompleted));
					}
					catch (Exception exception)
					{
						this.Tracer.Fatal("RealmIdGuid: " + this.realmId, this, nameof(RebuildCompleted));
						this.Tracer.Fatal("StoreId: " + this.storeId, this, nameof(RebuildCompleted));
						this.Tracer.Fatal("Rebuild Complete Failed", exception, this, nameof(RebuildCompleted));
						throw;
					}
				}
			}
			else
			{
				this.Tracer.Warn(
					"Realm ID " + this.realmId + " Rebuild Completed could not be set. Realm not found.",
					this, nameof(RebuildCompleted));
			}
		}
	}
}
