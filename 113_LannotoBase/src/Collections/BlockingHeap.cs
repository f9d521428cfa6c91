/*
 * Wraps a Heap<T> for use across threads. Every member locks the inner heap and uses it as the
 * Monitor for Wait and PulseAll. Adders block while the heap is full, and removers block while
 * nothing removable is at the root. Each side pulses the other when it changes that condition.
 * After a close, waiting removers drain what remains and then get false, while adds throw the
 * heap's close exception.
 */
namespace Lannoto.Base.Collections
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Lannoto.Base.Utilities;

	public class BlockingHeap<T> : IDisposable
	{
		private readonly Heap<T> heap;

		public BlockingHeap(int capacity, IComparer<T> comparer = null)
		{
			if (capacity <= 0)
			{
				throw new ArgumentException("Capacity must be positive", "capacity");
			}
			heap = new Heap<T>(capacity, comparer);
		}

		public int Capacity
		{
			get
			{
				return heap.Capacity;
			}
		}

		public Exception Error
		{
			get
			{
				return heap.Error;
			}
		}

		/// <summary>
		/// Blocks until there is room, or throws TimeoutException once the deadline passes. It
		/// pulses only when the node became the new root, since that is the only change that can
		/// satisfy a waiting remover or its predicate.
		/// </summary>
		public void Add(T node, Deadline deadline)
		{
			lock (heap)
			{
				Heap.Result res = heap.Add(node);
				while (res == Heap.Result.StructureFull)
				{
					if (!Monitor.Wait(heap, deadline))
					{
						throw new TimeoutException();
					}
					res = heap.Add(node);
				}

				if (res == Heap.Result.SuccessReplacedFirst)
				{
					Monitor.PulseAll(heap);
				}
			}
		}

		/// <summary>
		/// On Replaced the node was placed, and node now holds the item evicted from the last slot.
		/// The loop keeps waiting to re-add that evicted item, and the pulse lets removers see the
		/// new root first.
		/// </summary>
		public void AddWithPriority(T node, Deadline deadline)
		{
			lock (heap)
			{
				Heap.Result res = heap.AddWithPriority(ref node);
				while (res == Heap.Result.StructureFull || res == Heap.Result.Replaced)
				{
					if (res == Heap.Result.Replaced)
					{
						Monitor.PulseAll(heap);
					}
					if (!Monitor.Wait(heap, deadline))
					{
						throw new TimeoutException();
					}
					res = heap.AddWithPriority(ref node);
				}

				if (res == Heap.Result.SuccessReplacedFirst)
				{
					Monitor.PulseAll(heap);
				}
			}
		}

		public bool TryRemove(out T node, Func<T, bool> predicate = null)
		{
			lock (heap)
			{
				if (heap.TryRemove(out node, predicate))
				{
					// Count equal to Capacity - 1 means the heap was full before this removal, so
					// blocked adders are woken.
					if (heap.Count == heap.Capacity - 1)
					{
						Monitor.PulseAll(heap);
					}
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Monitor is reentrant, so calling TryRemove under the held lock works. This returns false
		/// only once the heap is closed and no acceptable root remains. Monitor.Wait returning
		/// false means the deadline passed.
		/// </summary>
		public bool Remove(out T node, Deadline deadline, Func<T, bool> predicate = null)
		{
			lock (heap)
			{
				do
				{
					if (TryRemove(out node, predicate))
					{
						return true;
					}
					if (heap.Closed)
					{
						return false;
					}
				} while (Monitor.Wait(heap, deadline));

				throw new TimeoutException();
			}
		}

		public void Clear()
		{
			lock (heap)
			{
				heap.Clear();
				Monitor.PulseAll(heap);
			}
		}

		public bool Close(Exception exception = null)
		{
			lock (heap)
			{
				bool res = heap.Close(exception);
				Monitor.PulseAll(heap);
				return res;
			}
		}

		public bool ClearAndClose(Exception exception = null)
		{
			lock (heap)
			{
				bool res = heap.ClearAndClose(exception);
				Monitor.PulseAll(heap);
				return res;
			}
		}

		void IDisposable.Dispose()
		{
			try
			{
				this.Close();
			}
			catch (Exception)
			{
			}
		}
	}
}
