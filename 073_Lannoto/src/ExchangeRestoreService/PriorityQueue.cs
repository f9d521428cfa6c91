using System.Collections.Generic;
using Lannoto.Contracts.Data.FileLevelRestore;

namespace ExchangeRestoreService
{
    /// <summary>
    /// Binary max-heap stored 1-based: slot 0 holds a dummy, so the children of i are 2i and 2i+1
    /// and the parent is i/2. The node with the highest priority leaves first.
    /// </summary>
    class PriorityQueue
    {
        struct PriorityQueueItem
        {
            public readonly int Priority;

            public readonly ExchangeTreeNode Node;

            public PriorityQueueItem(int priority, ExchangeTreeNode node)
            {
                Priority = priority;
                Node = node;
            }
        }

        public int Items { get; private set; }

        private readonly List<PriorityQueueItem> items = new List<PriorityQueueItem>();

        private readonly SortedDictionary<string, int> priorities = new SortedDictionary<string, int>();

        public PriorityQueue()
        {
            // The dummy in slot 0 keeps items.Count equal to Items + 1, which the index arithmetic
            // relies on.
            this.items.Add(default(PriorityQueueItem));
        }

        private int priorityCounter = 0;
        /// <summary>
        /// Records the most recent priority for the given item id. Nodes enqueued afterwards whose
        /// parent is this item take over this priority, so that children of the most recently
        /// updated parent are dequeued first.
        /// </summary>
        /// <param name="id">Exchange item id whose priority is being updated.</param>
        public void UpdatePriority(ExchangeItemID id)
        {
            if (priorities.ContainsKey(id.Id))
            {
                // Each call gets a higher counter value, so a parent updated later outranks one
                // updated earlier. Only children enqueued after the call inherit the new value.
                priorities[id.Id] = priorityCounter++;
            }
            else
            {
                priorities.Add(id.Id, priorityCounter++);
            }
        }

        public void Enqueue(ExchangeTreeNode node)
        {
            // Nodes whose parent never received UpdatePriority get -1 and come out after all nodes
            // with a known parent. Equal priorities come out in no guaranteed order.
            var priority = -1;
            if (priorities.ContainsKey(node.ItemID.ParentId))
            {
                priority = priorities[node.ItemID.ParentId];
            }
            this.items.Add(new PriorityQueueItem(priority, node));
            this.Items++;
            for (int i = this.Items; i > 1; )
            {
                int parent = i >> 1;

                // used < operator for minimum heap, used > operator for maximum heap
                if (this.items[i].Priority <= this.items[parent].Priority)
                {
                    break;
                }

                // swap item (* i *) and item (* parent *) (used for both)
                var temp = this.items[i];
                this.items[i] = this.items[parent];
                this.items[parent] = temp;

                i = parent;
            }
        }
        public ExchangeTreeNode Dequeue()
        {
            // An empty queue returns null instead of throwing.
            if (this.Items == 0)
            {
                return null;
            }

            // removing first element
            var toReturn = this.items[1];
            // replace first element with last element
            this.items[1] = this.items[this.Items];
            // remove last element
            this.items.RemoveAt(this.Items);
            this.Items--;

            // Sifts down only while i has at least one child, which is true for i up to Items/2.
            for (int i = 1, half = this.Items >> 1; i <= half;)
            {
                // take parent's left and right child
                int child = i << 1;
                // if right child is available
                if (child < this.Items)
                {
                    // choose whichever is bigger
                    // please note we're uising maximum heap (supported by higher than operator)
                    if (this.items[child + 1].Priority > this.items[child].Priority)
                    {
                        child++;
                    }
                }

                // if parent is bigger than child
                // please note we're uising maximum heap (supported by less than operator)
                if (this.items[child].Priority <= this.items[i].Priority)
                {
                    break;
                }

                // proceed with swapping item (* i *) and item (* child *) (used for both)
                var temp = this.items[child];
                this.items[child] = this.items[i];
                this.items[i] = temp;

                // set pointer to left or right child
                i = child;
            }

            return toReturn.Node;
        }
    }
}
