/*
 * Bounded FIFO queue shared between threads, guarded by a lock on the inner Queue<T>, which also
 * serves as the Monitor. Producers wait while it is full and consumers wait while it is empty.
 * Each side pulses when it moves the count across the empty or full boundary. Closing stores an
 * exception and wakes all waiters. Later enqueues throw that exception, while dequeues keep
 * draining items until the queue is empty.
 */
namespace Lannoto.Base.Collections
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using Lannoto.Base.Utilities;

	public class BlockingQueueV2<T> : IDisposable
	{
		public readonly int Capacity;
		/// <summary>
		/// Marks a close made without an explicit exception; Error hides it by returning null.
		/// </summary>
		private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(BlockingQueueV2<T>).Name, "Queue is closed");
		private readonly Queue<T> queue;
		private Exception closedException;

		public BlockingQueueV2(int capacity)
		{
			if (capacity <= 0)
			{
				throw new ArgumentOutOfRangeException("capacity", "Capacity must be non-negative");
			}
			this.Capacity = capacity;
			queue = new Queue<T>(capacity);
		}

		public int CurrentCount
		{
			get
			{
				return queue.Count;
			}
		}

		public bool Closed
		{
			get
			{
				return closedException != null;
			}
		}

		public Exception Error
		{
			get
			{
				return ReferenceEquals(closedException, DefaultClosedException) ? null : closedException;
			}
		}

		public void Enqueue(T item, Deadline deadline)
		{
			lock (queue)
			{
				// Rechecks after each wake because PulseAll wakes every waiter, and another
				// producer may take the free slot first; a close also ends the wait.
				while (queue.Count >= Capacity && !Closed)
				{
					if (!Monitor.Wait(queue, deadline))
					{
						throw new TimeoutException();
					}
				}

				if (Closed)
				{
					throw closedException;
				}

				queue.Enqueue(item);
				// A count of 1 means the queue was empty, so only then can consumers be waiting.
				if (queue.Count == 1)
				{
					Monitor.PulseAll(queue);
				}
			}
		}

		/// <summary>
		/// Skips the capacity wait, so the count can exceed Capacity.
		/// </summary>
		public void ForceEnqueue(T item)
		{
			lock (queue)
			{
				if (Closed)
				{
					throw closedException;
				}

				queue.Enqueue(item);
				if (queue.Count == 1)
				{
					Monitor.PulseAll(queue);
				}
			}
		}

		public bool Dequeue(out T item, Deadline deadline)
		{
			lock (queue)
			{
				while (queue.Count <= 0 && !Closed)
				{
					if (!Monitor.Wait(queue, deadline))
					{
						throw new TimeoutException();
					}
				}
				// After a close, remaining items are still handed out; false means closed and
				// empty.
				if (queue.Count > 0)
				{
					var res = queue.Dequeue();
					if (queue.Count == Capacity - 1)
					{
						Monitor.PulseAll(queue);
					}
					item = res;
					return true;
				}
				item = default(T);
				return false;
			}
		}

		public T[] DequeueAll(Deadline deadline)
		{
			lock (queue)
			{
				while (queue.Count <= 0 && !Closed)
				{
					if (!Monitor.Wait(queue, deadline))
					{
						throw new TimeoutException();
					}
				}
				if (queue.Count > 0)
				{
					var res = queue.ToArray();
					queue.Clear();
					// A length of at least Capacity means the queue was full, so producers may be
					// waiting.
					if (res.Length >= Capacity)
					{
						Monitor.PulseAll(queue);
					}
					return res;
				}
				// Returns null when closed and empty, unlike the empty array from the non-blocking
				// overload.
				return null;
			}
		}

		public T[] DequeueAll()
		{
			lock (queue)
			{
				if (queue.Count > 0)
				{
					var res = queue.ToArray();
					queue.Clear();
					if (res.Length >= Capacity)
					{
						Monitor.PulseAll(queue);
					}
					return res;
				}
				return new T[0];
			}
		}

		public bool ClearAndClose(Exception exception = null)
		{
			lock (queue)
			{
				queue.Clear();
				// Items are discarded even if the queue was already closed and this returns false.
				return Close(exception);
			}
		}

		public bool Close(Exception exception = null)
		{
			lock (queue)
			{
				if (Closed)
				{
					//already closed
					return false;
				}

				closedException = exception ?? DefaultClosedException;
				Monitor.PulseAll(queue);

				return true;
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
