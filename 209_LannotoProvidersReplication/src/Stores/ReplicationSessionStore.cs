using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Data;
using System.Reflection;

namespace Lannoto.Providers.Replication.Stores
{
	/// <summary>The replication data store.</summary>
	internal class ReplicationSessionStore<K, V> : IDisposable where V : ReplicationSessionStoreItem<K>
	{
		/// <summary>When an item is requested or a new item is added,
		/// we see how long it has been since it was LastAccessed.
		/// If the time is greater than thie threshold, we close the replication.
		/// <para>
		/// There's no time sync between different machines,
		/// so it's dangerous to rely on synchronised time as we do.
		/// </para>
		/// </summary>
		private static readonly TimeSpan StaleThreshold = TimeSpan.FromMinutes(15);

		/// <summary>
		/// It's possible that the timer fires a little bit too early
		/// </summary>
		private static readonly TimeSpan TimerSafetyThreshold = TimeSpan.FromSeconds(1);

		/// <summary>For searching for existing replicaions, we fundamentally
		/// want to search by VmIdentifier and ReplicationOpenMode (forward,
		/// attach).  This helper struct implements that logic.
		/// </summary>
		private struct HashKey: IEquatable<HashKey>
		{
			public readonly VmIdentifier Vm;

			public readonly ReplicationOpenMode OpenMode;

			public HashKey(VmIdentifier vm, ReplicationOpenMode openMode)
			{
				Vm = vm;
				OpenMode = openMode;
			}

			public override bool Equals(object obj) => obj is HashKey key && Equals(key);
			public bool Equals(HashKey other) => Vm.Equals(other.Vm) && OpenMode == other.OpenMode;

			public override int GetHashCode()
			{
				var hashCode = -1509124206;
				hashCode = hashCode * -1521134295 + base.GetHashCode();
				hashCode = hashCode * -1521134295 + EqualityComparer<VmIdentifier>.Default.GetHashCode(Vm);
				hashCode = hashCode * -1521134295 + OpenMode.GetHashCode();
				return hashCode;
			}

			public static bool operator ==(HashKey key1, HashKey key2)
			{
				return key1.Equals(key2);
			}

			public static bool operator !=(HashKey key1, HashKey key2)
			{
				return !(key1 == key2);
			}
		}

		/// <summary>For storing [VM, Mode] pairs in a HashSet so we can
		/// efficiently find them.
		/// </summary>
		private readonly HashSet<HashKey> vms;

		/// <summary>Used to find sessions in O(1) time.</summary>
		private readonly Dictionary<K, V> sessions;

		/// <summary>Used for O(1) access to the first item (in our case,
		/// the one with the earliest time) in the session store.
		/// <para>
		/// In a mathematical sense, it's a "minheap", a datastructure
		/// that efficiently allows popping of small items.  Here it's better
		/// to think of it as an array that is either volatile at the head
		/// or the tail.  Inserts affect the tail, while removes affect
		/// both the head and the tail.  Reads and updates however, can
		/// affect the middle, and use the heap datastructure's heapify
		/// method to restitch the array to make the smallest time at
		/// position 0.
		/// </para>
		/// <para>
		/// Behind the scenes, it's actually an unsorted list with a simple
		/// algorithm to create a heap in O(n) time.
		/// </para>
		/// <para>
		/// This structure is more efficient than a binary search tree like
		/// an RB tree or an AVL tree since it doesn't have to do updates
		/// with each operation like those trees do.  Instead it dithers.
		/// </para>
		/// <para>
		/// https://stackoverflow.com/a/5431807
		/// </para>
		/// </summary>
		private readonly List<V> heap;

		private ILogProvider logger;

		private K nextKey;

		private readonly TimeSpan InfiniteTimeout = TimeSpan.FromMilliseconds(-1);

		/// <summary>Timer that handles replication closing.</summary>
		private Timer t;

		private bool timerRunning;

		private bool disposed;

		/// <summary>How long until the item goes stale, using the item's
		/// LastAccessed time.  A negative timespan means the item is stale,
		/// and this method calculates the negative value.
		/// </summary>
		private static TimeSpan TimeUntilStale(V item)
		{
			// A positive result is time left; for example, last accessed 10 minutes ago gives
			// about 5 minutes, and 20 minutes ago gives about minus 5 minutes.
			return item.LastAccessed + StaleThreshold - DateTime.UtcNow;
		}

		/// <summary>Callback raised after a session has been disposed.</summary>
		/// <param name="sessionTracer">Trace source of the disposed session.</param>
		public delegate void OnDisposedDelegate(ITraceSource sessionTracer);

		public delegate void OnDisposingDelegate(V item);

		public event OnDisposingDelegate ItemOnDisposing;

		public event OnDisposedDelegate ItemOnDisposed;

        /// <summary>Initializes a new instance of the
        /// <see cref="ReplicationSessionStore{K,V}"/> class.</summary>
        /// <param name="logger">The log provider; a blank provider is used when null.</param>
        public ReplicationSessionStore(ILogProvider logger)
        {
			this.logger = logger ?? BlankLogProvider.Instance;
			heap = new List<V>();
			sessions = new Dictionary<K, V>();
			vms = new HashSet<HashKey>();
			// The timer is created unarmed; it only starts once CheckForTimerUpdate or the
			// callback calls Change.
			t = new Timer(TimerCallback);
			nextKey = default(K);
        }

		/// <summary>Callback that gets called when <see cref="t"/>
		/// fires.
		/// </summary>
		private void TimerCallback(object x)
		{
			MethodBase method = MethodInfo.GetCurrentMethod();

			// The callback runs on a thread-pool thread, so it takes the same lock as every public
			// member before touching the heap, dictionary and set.
			lock (sessions)
			{
				if (disposed)
				{
					return;
				}

				logger.Trace(method.Name, "cleanup timer fired");
				try
				{
					// The heap head always holds the earliest item, so the loop keeps removing
					// heads until it meets one that isn't stale or the heap is empty.
					while (true)
					{
						// first check whether there's anything to look at
						if (heap.Count == 0)
						{
							logger.Trace(method.Name, "session heap is empty");
							timerRunning = false;
							return;
						}

						// grab the first item
						V x0 = heap[0];

						var ts = TimeUntilStale(x0);
						logger.Trace(method.Name, $"session: {x0.Key}:{x0}:{ts}:{x0.OpenMode}");
						if (ts > TimeSpan.Zero)
						{
							// the session isn't stale
							logger.Trace(method.Name, "session is not stale yet or is an attach session");
							nextKey = heap[0].Key;
							// A period of minus one millisecond makes this a one-shot timer. The
							// extra second makes the head item already stale when the timer fires
							// again.
							t.Change(ts + TimerSafetyThreshold, InfiniteTimeout);
							timerRunning = true;
							return;
						}

						// the session must be stale

						// remove it from the dictionary
						logger.Trace(method.Name, "session is stale. removing from dictionary");
						// All three collections must drop the session together, or the vm and mode
						// pair would stay blocked for new sessions.
						sessions.Remove(x0.Key);

						// remove it from the heap
						logger.Trace(method.Name, "session is stale. removing from heap");
						DeleteHead();

						vms.Remove(new HashKey(x0.Vm, x0.OpenMode));

						// and dispose it
						// the disposal routine handles its own locking, so we don't need to pay attention.
						logger.Trace(method.Name, $"disposing session");
						// Disposing callbacks get the live item before Dispose, and disposed
						// callbacks only get its tracer. Both wrappers log and swallow exceptions,
						// so a failing handler doesn't stop the cleanup loop.
						CallItemOnDisposing(x0);
						x0.Dispose();
						CallItemOnDisposed(x0.SessionTracer);
						logger.Trace(method.Name, $"session disposed");
					}
				}
				catch (Exception ex)
				{
					logger.Trace(method.Name, "an error occurred while processing the timer event", ex);
					// timer remains disabled
					return;
				}
				finally
				{
					logger.Trace(method.Name, "cleanup timer event finished");
				}
			}
		}

		private void CallItemOnDisposing(V item)
		{
			try
			{
				ItemOnDisposing?.Invoke(item);
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed while calling item on disposing callback", ex);
			}
		}

		/// <summary>Calls the item on disposed.</summary>
		/// <param name="sessionTracer">The session tracer.</param>
		private void CallItemOnDisposed(ITraceSource sessionTracer)
		{
			try
			{
				ItemOnDisposed?.Invoke(sessionTracer);
			}
			catch (Exception ex)
			{
				logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), "Failed while calling item on disposed callback", ex);
			}
		}

		/// <summary>Gets the progress of each session in the session store.</summary>
		public ProgressContainer[] Progress
		{
			get
			{
				lock (sessions)
				{
					if (disposed)
					{
						throw new ObjectDisposedException(nameof(ReplicationSessionStore<K, V>));
					}
					// Only forward sessions report progress. The heap order is not sorted, so the
					// array order is not meaningful.
					return heap.Where(o => o.OpenMode == ReplicationOpenMode.Add)
							   .Select(x => x.Progress)
							   .ToArray();
				}
			}
		}

		/// <summary>Adds a <paramref name="value"/> to <see cref="sessions"/>
		/// with key <paramref name="key"/>.
		/// </summary>
		/// <param name="key">Key into dictionary.</param>
		/// <param name="value">The item to store.</param>
		public void Add(K key, V value)
		{
			MethodBase method = MethodInfo.GetCurrentMethod();
			// The default value of K can never be a session key, for example zero for an integer
			// key or null for a reference key.
			if (EqualityComparer<K>.Default.Equals(key, default(K)))
			{
				throw new ArgumentNullException(nameof(key));
			}
			HashKey hashKey = new HashKey(value.Vm, value.OpenMode);

			lock (sessions)
			{
				if (disposed)
				{
					throw new ObjectDisposedException(nameof(ReplicationSessionStore<K, V>));
				}

				// we check for an existing session before adding this one
				logger.Trace(method.Name, $"adding session: {key}");
				// Both checks run before any collection changes, so a rejected add leaves the
				// store unchanged.
				if (sessions.ContainsKey(key))
				{
					throw new Exception("session already exists");
				}
				if (vms.Contains(hashKey))
				{
					logger.Trace(method.Name, $"replication:{key} - replication for this vm is already in progress");
					throw new Exception($"A session is already in progress for {value.Vm}");
				}

				// we add this item to the session dictionary
				sessions.Add(key, value);
				// update the key - we don't care about LastAccessed when inserting
				value.Key = key;

				// we add this item to the heap
				Insert(value);

				// and log that we already have a session for this VM
				vms.Add(hashKey);

				// now we check our timer and update it with the new back of the queue
				value.LastAccessed = DateTime.UtcNow;
				CheckForTimerUpdate();
				logger.Trace(method.Name, "session added");
			}
		}

		/// <summary>Tries to get a value for a session.</summary>
		/// <param name="key">Key into dictionary.</param>
		/// <param name="value">Contains the stored item on success.</param>
		public bool TryGetValue(K key, out V value)
		{
			lock (sessions)
			{
				if (disposed)
				{
					throw new ObjectDisposedException(nameof(ReplicationSessionStore<K, V>));
				}
				// A missing key returns false without touching the heap or the timer.
				if (! sessions.TryGetValue(key, out value))
				{
					return false;
				}
				// we get here if we found an item
				// update its last accessed time
				value.LastAccessed = DateTime.UtcNow;
				// and update the heap
				Sink(value.HeapIndex); // move it further towards the tail
				CheckForTimerUpdate();
				return true;
			}
		}

		/// <summary>Removes an item given its key.</summary>
		/// <param name="key">Key into dictionary.</param>
		public void Remove(K key)
		{
			MethodBase method = MethodInfo.GetCurrentMethod();
			lock (sessions)
			{
				if (disposed)
				{
					throw new ObjectDisposedException(nameof(ReplicationSessionStore<K, V>));
				}
				logger.Trace(method.Name, $"removing session: {key}");
				if (! sessions.TryGetValue(key, out var item))
				{
					throw new Exception($"Session does not exist {key}");
				}
				// The item is taken out of the heap by its stored HeapIndex, so HeapIndex must
				// match the item's real slot at all times.
				Delete(item.HeapIndex);
				sessions.Remove(key);
				vms.Remove(new HashKey(item.Vm, item.OpenMode));
				// disposal takes a lock internally
				logger.Trace(method.Name, $"disposing session");
				item.Dispose();
				logger.Trace(method.Name, $"session disposed");
				// now we check our timer and update it with the new back of the queue
				CheckForTimerUpdate();
				logger.Trace(method.Name, "session removed");
			}
		}

		/// <summary>Checks for timer update, and starts the timer again
		/// when an acceptable condition is reached.
		/// </summary>
		private void CheckForTimerUpdate()
		{
			// don't reset the timer if it's already running
			// it firing will get us to the right place
			if (timerRunning)
			{
				return;
			}

			// don't do anything if the queue is empty
			if (heap.Count == 0)
			{
				return;
			}

			nextKey = heap[0].Key;
			TimeSpan ts = TimeUntilStale(heap[0]);
			// Timer.Change rejects negative due times other than minus one, so an overdue head is
			// clamped to fire after just the safety second.
			if (ts < TimeSpan.Zero)
			{
				ts = TimeSpan.Zero;
			}
			timerRunning = true;
			t.Change(ts + TimerSafetyThreshold, InfiniteTimeout);
		}

		/// <summary>Stdheap methods.</summary>
		#region heap

		private void Swap(int a, int b)
		{
			var temp = heap[a];
			heap[a] = heap[b];
			heap[b] = temp;
			// Both moved items get their new index, keeping HeapIndex consistent for Delete and
			// Sink.
			heap[a].HeapIndex = a;
			temp.HeapIndex = b;
		}

		/// <summary>Float index to its right position.</summary>
		private void Float(int index)
		{
			while (index > 0)
			{
				// This is the parent slot; for example, index 5 and index 6 both have parent 2.
				var p = (index - 1) >> 1;
				if (heap[index].CompareTo(heap[p]) >= 0)
				{
					break;
				}
				// Arguments are evaluated left to right, so the old index is passed first before
				// index becomes the parent.
				Swap(index, index = p);
			}
		}

		/// <summary>Float index all the way to the head of the heap.</summary>
		private void FloatToHead(int index)
		{
			while (index > 0)
			{
				// This ignores ordering on purpose. The item is forced to the root only so that
				// DeleteHead can remove it.
				Swap(index, index = (index - 1) >> 1);
			}
		}

		/// <summary>Sink index to its right position.</summary>
		private void Sink(int index)
		{
			// Slots at or past Count/2 are leaves; for example, with a count of 7, slot 3 has
			// children 7 and 8, which are out of range.
			var m = heap.Count >> 1;
			while (index < m)
			{
				var l = (index << 1) + 1;
				// This picks the smaller child, so the parent swapped down stays no larger than
				// its sibling.
				if (l + 1 < heap.Count && heap[l].CompareTo(heap[l + 1]) > 0)
				{
					l++;
				}
				if (heap[index].CompareTo(heap[l]) <= 0)
				{
					break;
				}
				Swap(index, index = l);
			}
		}

		/// <summary>Delete head and reheap.</summary>
		private void DeleteHead()
		{
			switch (heap.Count)
			{
			case 0:
				return;
			case 1:
				heap.RemoveAt(0);
				break;
			default:
				var last = heap.Count - 1;
				// The last item fills the root and then sinks, which keeps the list contiguous
				// without shifting elements.
				heap[0] = heap[last];
				heap.RemoveAt(last);
				heap[0].HeapIndex = 0;
				Sink(0);
				break;
			}
		}

		/// <summary>Deletes the value at an index.</summary>
		/// <param name="index">Heap index.</param>
		private void Delete(int index)
		{
			// This is the same as moving the item to the root and removing the root, so a removal
			// at any index costs about log n swaps.
			FloatToHead(index);
			DeleteHead();
		}

		/// <summary>Insert a value and reheap.</summary>
		/// <param name="value">Value.</param>
		private void Insert(V value)
		{
			value.HeapIndex = heap.Count;
			heap.Add(value);
			Float(value.HeapIndex);
		}
		#endregion heap

		/// <summary>Stops and dispsoes of the timer.
		/// Calling this causes this session store to die.
		/// </summary>
		public void Dispose()
		{
			MethodBase method = MethodInfo.GetCurrentMethod();
			lock (sessions)
			{
				if (disposed)
				{
					return;
				}
				// The flag is set first so that timer callbacks (which return) or calls waiting on
				// the lock (which throw) see it instead of using the cleared collections.
				disposed = true;
				logger.Trace(method.Name, "disposing timer");
				// Sessions disposed here don't raise ItemOnDisposing or ItemOnDisposed, unlike the
				// timer path.
				t.Dispose();
				foreach (var item in heap)
				{
					logger.Trace(method.Name, $"disposing session: {item.Key}");
					item.Dispose();
				}
				logger.Trace(method.Name, "all sessions disposed");
				heap.Clear();
				sessions.Clear();
				vms.Clear();
			}
		}
	}
}
