namespace Lannoto.Base.Utilities.Queues
{
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// Bounded FIFO queue between two threads of a data pipe. Enqueue waits while the queue is
	/// full, Dequeue waits while it is empty. After Close, waiting threads are released, further
	/// items are dropped, and Dequeue returns what is still queued and then default(T), which the
	/// pipes read as the end of the data (they also enqueue null themselves as an end marker).
	/// </summary>
	public class BlockingQueue<T>
	{
		public readonly int Capacity;
		protected readonly Queue<T> Items;
		private bool closed;

		public BlockingQueue(int capacity)
		{
			Capacity = capacity > 0 ? capacity : int.MaxValue;
			Items = new Queue<T>();
		}

		public int CurrentCount
		{
			get
			{
				lock (Items)
				{
					return Items.Count;
				}
			}
		}

		public bool Closed
		{
			get
			{
				lock (Items)
				{
					return closed;
				}
			}
		}

		/// <summary>
		/// True when no more items are taken: closed, or stopped in a subclass.
		/// </summary>
		protected virtual bool Stopped
		{
			get { return closed; }
		}

		public void Enqueue(T item)
		{
			lock (Items)
			{
				while (Items.Count >= Capacity && !Stopped)
				{
					Monitor.Wait(Items);
				}
				if (Stopped)
				{
					return;
				}
				Items.Enqueue(item);
				Monitor.PulseAll(Items);
			}
		}

		public T Dequeue()
		{
			lock (Items)
			{
				while (Items.Count == 0 && !Stopped)
				{
					Monitor.Wait(Items);
				}
				if (Items.Count == 0)
				{
					return default(T);
				}
				var item = Items.Dequeue();
				Monitor.PulseAll(Items);
				return item;
			}
		}

		public void Close()
		{
			lock (Items)
			{
				closed = true;
				Monitor.PulseAll(Items);
			}
		}
	}
}
