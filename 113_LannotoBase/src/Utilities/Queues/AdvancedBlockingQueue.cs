namespace Lannoto.Base.Utilities.Queues
{
	using System.Threading;

	/// <summary>
	/// A BlockingQueue that a reader can also poll without waiting, and that can be cancelled
	/// with a reason as well as closed; the reader tells the two apart through Closing and
	/// Cancelling. Without a capacity it is unbounded.
	/// </summary>
	public class AdvancedBlockingQueue<T> : BlockingQueue<T>
	{
		private bool cancelling;

		public AdvancedBlockingQueue() : this(0)
		{
		}

		public AdvancedBlockingQueue(int capacity) : base(capacity)
		{
		}

		public bool Closing
		{
			get { return Closed; }
		}

		public bool Cancelling
		{
			get
			{
				lock (Items)
				{
					return cancelling;
				}
			}
		}

		/// <summary>
		/// The reason given to Cancel.
		/// </summary>
		public string ErrorMessage { get; private set; }

		protected override bool Stopped
		{
			get { return base.Stopped || cancelling; }
		}

		public void Cancel(string errorMessage)
		{
			lock (Items)
			{
				ErrorMessage = errorMessage;
				cancelling = true;
				Monitor.PulseAll(Items);
			}
		}

		/// <summary>
		/// Takes the first item, or returns default(T) at once when the queue is empty.
		/// </summary>
		/// <summary>
		/// A copy of the items waiting in the queue, oldest first.
		/// </summary>
		public T[] QueuedItems
		{
			get
			{
				lock (Items)
				{
					return Items.ToArray();
				}
			}
		}

		public T NonBlockingDequeue()
		{
			lock (Items)
			{
				if (Items.Count == 0)
				{
					return default(T);
				}
				var item = Items.Dequeue();
				Monitor.PulseAll(Items);
				return item;
			}
		}
	}
}
