namespace Lannoto.Contracts.Data.CBT
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    ///     A queue class where all the functions "Enqueue", "Dequeue" and "Count" are encapsulated with a object lock to
    ///     prevent issues from concurrent accesses.
    /// </summary>
    /// <typeparam name="T">Type of queue elements</typeparam>
    public class CbtSafeQueue<T>
    {
        /// <summary>
        /// Queue to store items 
        /// </summary>
        /// <remarks>Supports concurrent enqueuing and dequeuing.</remarks>
        private readonly Queue<T> queue = new Queue<T>();

        /// <summary>
        ///     Object to lock against when inserting and removing items
        /// </summary>
        private readonly object queueLock = new object();

        /// <summary>
        ///     Events that help signal that an item has been added and subsequently dequeue it
        /// </summary>
        private readonly EventWaitHandle[] events = new EventWaitHandle[(int)EventTypes.TotalEvents];

        /// <summary>
        ///     The amount of items in the queue that needs to be drained
        /// </summary>
        private int itemstoDrain;

        /// <summary>
        /// Holds references to concurrent processing threads (normally 4 at this time)
        /// </summary>
        private List<Thread> processingThreads = new List<Thread>();

        /// <summary>
        ///     Constructor which initialises the two events.
        /// </summary>
        public CbtSafeQueue()
        {
            // Both events are manual reset, so a signal stays set until it is reset; all four
            // workers wake on it and race for the lock.
            this.events[(int)EventTypes.ItemsInQueueEv] = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.events[(int)EventTypes.StopEv] = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        ///     Events used as part of the queue item inserting / removal logic.
        /// </summary>
        /// <remarks>This allows thread synchronisation to allow an item to be removed when added.</remarks>
        private enum EventTypes
        {
            /// <summary>
            ///     Item inserted, one or more items in queue for removal
            /// </summary>
            ItemsInQueueEv = 0,

            /// <summary>
            ///     Process should stop
            /// </summary>
            StopEv = 1,

            /// <summary>
            ///     Events total
            /// </summary>
            TotalEvents = 2
        }

        /// <summary>
        /// This serves as an event that is raised when an item is dequeued
        /// </summary>
        /// <param name="item">Dequeued item</param>
        public delegate void OnItemDequeuedDelegate(T item);

        /// <summary>
        ///     Raised for each item removed from the queue
        /// </summary>
        public event OnItemDequeuedDelegate OnItemDequeued;

        /// <summary>
        ///     Start the processing queued items
        /// </summary>
        public void Initialize()
        {
            // Calling Initialize more than once starts another four workers, because
            // processingThreads is never cleared.
            var processingThreadOne = new Thread(this.ProcessQueuedItems);
            processingThreadOne.Name = "CBTQ-ThreadOne";
            // Background threads do not keep the process alive, so items still queued at exit may
            // never be raised.
            processingThreadOne.IsBackground = true;
            this.processingThreads.Add(processingThreadOne);

            var processingThreadTwo = new Thread(this.ProcessQueuedItems);
            processingThreadTwo.Name = "CBTQ-ThreadTwo";
            processingThreadTwo.IsBackground = true;
            this.processingThreads.Add(processingThreadTwo);

            var processingThreadThree = new Thread(this.ProcessQueuedItems);
            processingThreadThree.Name = "CBTQ-ThreadThree";
            processingThreadThree.IsBackground = true;
            this.processingThreads.Add(processingThreadThree);

            var processingThreadFour = new Thread(this.ProcessQueuedItems);
            processingThreadFour.Name = "CBTQ-ThreadFour";
            processingThreadFour.IsBackground = true;
            this.processingThreads.Add(processingThreadFour);

            foreach(var processingThread in processingThreads)
            {
                processingThread.Start();
            }
        }

        /// <summary>
        /// Adds records to the log without having to use a mutex
        /// </summary>
        /// <param name="item">Item to add</param>
        public void Enqueue(T item)
        {
            lock (this.queueLock)
            {
                this.queue.Enqueue(item);

                // signal that there are items in the queue
                this.events[(int)EventTypes.ItemsInQueueEv].Set();
            }
        }

        /// <summary>
        ///     Loop through all the queued records and remove them from the queue.
        ///     It will then call the adding to log entry function which is responsible for adding to the log.
        /// </summary>
        private void ProcessQueuedItems()
        {
            // initial value that kicks off continous  queueing removing.
            var continueProcessingLoop = true;

            // loop for continously waiting until one or more queue events have been set.
            while (continueProcessingLoop)
            {
                // WaitAny returns the lowest signalled index, so while items remain,
                // ItemsInQueueEv wins over StopEv and the stop branch runs only once the queue is
                // empty.
                var eventTriggered = WaitHandle.WaitAny(this.events);
                switch (eventTriggered)
                {
                    // an items has been added to the queue, we need to dequeue it and log it.
                    case (int)EventTypes.ItemsInQueueEv:
                        {
                            T dequeuedItem = default(T);
                            lock (this.queueLock)
                            {
                                // Several workers can wake for one item; the losers see Count 0
                                // and loop back to waiting.
                                if (this.queue.Count > 0)
                                {
                                    dequeuedItem = this.queue.Dequeue();
                                    if (itemstoDrain > 0)
                                    {
                                        itemstoDrain--;
                                    }

                                    // if the queue is empty then reset the state which will stop the loop.
                                    if (this.queue.Count == 0)
                                    {
                                        // The reset happens under the same lock as Enqueue, so a
                                        // new item cannot arrive between the empty check and the
                                        // reset and be left unsignalled.
                                        this.events[(int)EventTypes.ItemsInQueueEv].Reset();
                                        itemstoDrain = 0;
                                    }
                                }
                            }

                            // if we dequeued an item then log it.
                            if (this.OnItemDequeued != null && dequeuedItem != null)
                            {
                                // The handler runs outside the lock, so up to four handlers can
                                // run at once, and items may finish out of order.
                                OnItemDequeued(dequeuedItem);
                            }
                        }

                        break;

                    // the queue has been stopped.
                    case (int)EventTypes.StopEv:
                        {
                            // stop constant queue/remove cycle
                            var moreQueuedMessages = true;
                            while (moreQueuedMessages)
                            {
                                T dequeuedItem;
                                lock (this.queueLock)
                                {
                                    // if there are messages announce them to try and log them.
                                    if (this.queue.Count > 0)
                                    {
                                        // When draining after a stop, every remaining item is
                                        // raised, including nulls, unlike the normal branch.
                                        dequeuedItem = this.queue.Dequeue();
                                        if (itemstoDrain > 0)
                                        {
                                            itemstoDrain--;
                                        }
                                    }
                                    else
                                    {
                                        // nothing more in the queue so stop
                                        // constant queue/remove cycle
                                        moreQueuedMessages = false;
                                        itemstoDrain = 0;
                                        // With moreQueuedMessages false, continue ends the drain
                                        // loop, so the handler call below is skipped.
                                        continue;
                                    }
                                }

                                // notify if message has been removed from the queue in order to write to the log.
                                if (this.OnItemDequeued != null)
                                {
                                    OnItemDequeued(dequeuedItem);
                                }
                            }

                            // stop main loop out trying to wait on queues that are stopped.
                            continueProcessingLoop = false;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Get item count
        /// </summary>
        /// <returns>Item count</returns>
        public int GetCount()
        {
            lock (this.queueLock)
            {
                return this.queue.Count;
            }
        }

        public void StartWaitForDrain()
        {
            lock (this.queueLock)
            {
                // This records the backlog at this moment; each dequeue lowers it, and it drops to
                // 0 when the queue empties, so callers can poll GetItemsToDrain until it hits 0.
                itemstoDrain = this.queue.Count;
            }
        }

        public void StopWaitForDrain()
        {
            lock (this.queueLock)
            {
                itemstoDrain = 0;
            }
        }

        public int GetItemsToDrain()
        {
            lock (this.queueLock)
            {
                return itemstoDrain;
            }
        }
    }
}
