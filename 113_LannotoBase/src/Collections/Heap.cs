/*
 * Array-backed binary min-heap with a fixed capacity, keeping the smallest item by the comparer at
 * index 0. The static Heap class holds the index arithmetic and result codes used by Heap<T> and
 * BlockingHeap. Add sifts up, and removal moves the last item to the root and sifts it down.
 * AddWithPriority can evict an item to make room for one smaller than the root. Closing blocks
 * only adds, so removal and Clear still work.
 */
namespace Lannoto.Base.Collections
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	public static class Heap
	{
		/// <summary>
		/// SuccessReplacedFirst means the new item is now the root. Replaced means a full heap took
		/// the item and handed another one back.
		/// </summary>
		public enum Result
		{
			Success,
			SuccessReplacedFirst,
			StructureFull,
			Replaced
		}

		/// <summary>
		/// Children of index 0 are 1 and 2, and ParentOf maps both 3 and 4 back to 1.
		/// </summary>
		public static int LeftChildOf(int parent)
		{
			return 2 * parent + 1;
		}

		public static int RightSiblingOf(int leftSibling)
		{
			return leftSibling + 1;
		}

		public static int RightChildOf(int parent)
		{
			return RightSiblingOf(LeftChildOf(parent));
		}

		public static int ParentOf(int child)
		{
			return (child - 1) / 2;
		}
	}

	public class Heap<T> : IDisposable
	{
		private static readonly Exception DefaultClosedException = new ObjectDisposedException(typeof(Heap<T>).Name, "Heap is closed");
		private readonly T[] data;
		public readonly IComparer<T> Comparer;
		private Exception closedException;

		public Heap(int capacity, IComparer<T> comparer = null)
		{
			if (capacity < 0)
			{
				throw new ArgumentOutOfRangeException("capacity", "Capacity must be non-negative");
			}

			Count = 0;
			this.Comparer = comparer ?? System.Collections.Generic.Comparer<T>.Default;
			this.data = new T[capacity];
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

        public int Capacity { get { return data.Length; } }

		public int Count { get; private set; }

		public Heap.Result Add(T node)
		{
            if (Closed)
            {
                throw closedException;
            }

			if (Count >= Capacity)
			{
				return Heap.Result.StructureFull;
			}

			int index = Count;
			// Moves parents down into the hole while the node is strictly smaller, so equal items
			// keep their place. Adding 0 to [1,3,2] shifts 3 to index 3 and 1 to index 1, then
			// stores 0 at the root.
			for (int parent = Heap.ParentOf(index); index != 0 && Comparer.Compare(node, data[parent]) < 0; index = parent, parent = Heap.ParentOf(index))
			{
				data[index] = data[parent];
			}

			data[index] = node;
			++Count;
			return index == 0 ? Heap.Result.SuccessReplacedFirst : Heap.Result.Success;
		}

		public Heap.Result AddWithPriority(ref T node)
		{
			Heap.Result result = this.Add(node);
			if (result == Heap.Result.StructureFull)
			{
				// Only an item smaller than the current root may displace anything.
				if (Comparer.Compare(node, data[0]) >= 0)
				{
					return Heap.Result.StructureFull;
				}

				// Drops the item in the last slot, then re-adds the node, which must land at the
				// root because it beats the old root. The dropped item goes back to the caller
				// through node.
				var item = data[--Count];
				result = this.Add(node);
				Trace.Assert(result == Heap.Result.SuccessReplacedFirst);
				node = item;
				result = Heap.Result.Replaced;
			}
			return result;
		}

		public bool TryRemove(out T node, Func<T, bool> predicate = null)
		{
			if (Count == 0 || (predicate != null && !predicate(data[0])))
			{
				node = default(T);
				return false;
			}

			node = data[0];
			DiscardFirst();
			return true;
		}

		private void DiscardFirst()
		{
			int previousRoot;
			int currentRoot;
			// Clearing the vacated slot drops the heap's reference to the moved item.
			data[0] = data[--Count];
			data[Count] = default(T);

			currentRoot = 0;
			// Each pass swaps the item with its smaller child when that child is smaller than it.
			// For example, [5,3,2] becomes [2,3,5] and stops once no child is smaller.
			do
			{
				previousRoot = currentRoot;

				int leftChild = Heap.LeftChildOf(previousRoot);
				if (leftChild < Count)
				{
					if (Comparer.Compare(data[leftChild], data[previousRoot]) < 0)
					{
						currentRoot = leftChild;
					}

					int rightChild = Heap.RightSiblingOf(leftChild);
					if (rightChild < Count && Comparer.Compare(data[rightChild], data[currentRoot]) < 0)
					{
						currentRoot = rightChild;
					}

					if (previousRoot != currentRoot)
					{
						T temp = data[previousRoot];
						data[previousRoot] = data[currentRoot];
						data[currentRoot] = temp;
					}
				}
			} while (previousRoot != currentRoot);
		}

		public void Clear()
		{
			// Resets each used slot to default so the array keeps no references.
			while (Count > 0)
			{
				--Count;
				data[Count] = default(T);
			}
		}

		public T First()
		{
            if (Count <= 0)
            {
                throw new InvalidOperationException("Heap is empty");
            }
            return data[0];
		}

        public bool Close(Exception exception = null)
        {
            if (Closed)
            {
                //already closed
                return false;
            }

            closedException = exception ?? DefaultClosedException;
            return true;
        }

        public bool ClearAndClose(Exception exception = null)
        {
            Clear();
            return Close(exception);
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
