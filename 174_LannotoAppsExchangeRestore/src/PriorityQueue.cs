/*
 * Keeps tree nodes in a binary max-heap so the nodes whose parent item was marked most recently
 * come out first. UpdatePriority gives an item id a new, higher order number. Enqueue takes the
 * number of the node's parent id, or -1 if that id was never marked. Numbers are read at enqueue
 * time, so a later update does not reorder nodes already queued.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.FileLevelRestore;

namespace Lannoto.Apps.ExchangeRestore {
    /// <summary>
    /// Stores items with priorities and gives them to users in the order of these
    /// priorities (maximum priority first). May give items with equal priorities
    /// in any order.
    /// </summary>
    internal class PriorityQueue
    {
        public int Items
        {
            get;
            private set;
        }

        /// <summary>
        /// Index 0 holds a placeholder so entries sit at 1..Items and the children of i are 2i and
        /// 2i+1.
        /// </summary>
        private readonly List<PriorityQueueItem> items = new List<PriorityQueueItem>();
        /// <summary>
        /// Maps an item id to its order number; a higher number means it was marked more recently.
        /// </summary>
        private readonly SortedDictionary<string, int> priorities
            = new SortedDictionary<string, int>();
        private int priorityCounter = 0;

        private struct PriorityQueueItem
        {
            public readonly int Priority;
            public readonly ExchangeTreeNode Node;

            public PriorityQueueItem(int priority, ExchangeTreeNode node)
            {
                this.Priority = priority;
                this.Node = node;
            }
        }

        public PriorityQueue()
        {
            items.Add(new PriorityQueueItem());
        }

        /// <summary>
        /// Each call hands out the next counter value: marking A, then B, then A again leaves A at
        /// 2 and B at 1.
        /// </summary>
        public void UpdatePriority(ExchangeItemID id)
        {
            if (priorities.ContainsKey(id.Id))
                priorities[id.Id] = priorityCounter++;
            else
                priorities.Add(id.Id, priorityCounter++);
        }

        /// <summary>
        /// Appends at the end and swaps upward while the entry beats its parent. Adding priorities
        /// 1 and then 5 moves 5 from index 2 to the root.
        /// </summary>
        public void Enqueue(ExchangeTreeNode node)
        {
            const int unknownPriority = -1;
            int priority = unknownPriority;
            if (priorities.ContainsKey(node.ItemID.ParentId))
                priority = priorities[node.ItemID.ParentId];

            items.Add(new PriorityQueueItem(priority, node));
            Items++;

            for (int index = Items; index > 1; ) {
                int parent = index >> 1;
                if(items[index].Priority <= items[parent].Priority)
                    break;

                PriorityQueueItem temp = items[index];
                items[index] = items[parent];
                items[parent] = temp;

                index = parent;
            }
        }

        /// <summary>
        /// Returns null when empty. Otherwise it takes the root, moves the last entry there and
        /// swaps it down with its larger child. The loop runs while index has a child, and child
        /// &lt; Items means a right child exists.
        /// </summary>
        public ExchangeTreeNode Dequeue()
        {
            if (Items == 0)
                return null;

            PriorityQueueItem result = items[1];
            items[1] = items[Items];
            items.RemoveAt(Items);
            Items--;

            for (int index = 1; index <= (Items >> 1);) {
                int child = index << 1;
                if (child < Items && items[child + 1].Priority > items[child].Priority)
                    child++;

                if (items[child].Priority <= items[index].Priority)
                    break;

                PriorityQueueItem temp = items[child];
                items[child] = items[index];
                items[index] = temp;

                index = child;
            }

            return result.Node;
        }
    }
}
