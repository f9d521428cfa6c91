using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Contracts;
using Lannoto.Providers.V6DT.Pipes;

namespace Lannoto.Providers.V6DT.Filters
{
    internal abstract class Filter
    {
        private DateTime startBlock;
        private int sleeptime;
        private int bytesTransferred;

        protected readonly ProcessDescriptor ProcessDescriptor;
        #region member variables

        /// <summary>
        /// Used for tracing
        /// </summary>
        protected readonly PipeDescriptor PipeDescriptor;
        #endregion

        #region protected members


        /// <summary>
        /// Memory buffer allocated for this filter. Memory management is delegated to each filter to allow
        /// each filter to have its own exclusive buffer. 
        /// </summary>
        protected byte[] WorkingBuffer;

        /// <summary>
        /// Input queue linked to this filter. The filter will dequeue buffers from this queue. If this filter is the first filter in the pipe (Reader), then this queue will be null. 
        /// </summary>
        protected BlockingQueue<byte[]> InQueue;

        /// <summary>
        /// Output queue linked to this filter. The filter will enqueue buffers to this queue. If this filter is the last filter in the pipe (Writer), then this queue will be null. 
        /// </summary>
        protected BlockingQueue<byte[]> OutQueue;

        /// <summary>
        /// Each filter has its own dedicated thread. 
        /// </summary>
        protected Thread Thread;

        /// <summary>
        /// Signals if user has requested this thread to terminate. This flag will be set on the Writer filter if the pipe's Break method is called while the process is running.
        /// </summary>
        protected bool BreakLoop;

        /// <summary>
        /// Exception caught during filter's processing. This error will be set for both the Writer(spawning) and the last filter (where the exception is thrown)
        /// </summary>
        protected Exception Error;

        #endregion protected members

        #region ctor
        protected Filter(ProcessDescriptor processDescriptor, PipeDescriptor pipeDescriptor)
            : this()
        {
            ProcessDescriptor = processDescriptor;
            PipeDescriptor = pipeDescriptor;
            FilterTrace(MethodBase.GetCurrentMethod().Name, "** Created Instance **");
        }

        protected Filter()
        {
            BreakLoop = false;
            Error = null;
            sleeptime = 0;

            // Lowest priority keeps filter threads from starving the rest of the system.
            Thread = new Thread(WorkerThread)
                     {
                         IsBackground = true, // it is important to mark the this thread as background - mainly because the Writer filter (which spawns all reader filters) thread dies before the writer thread terminates. So, when system shuts down, it seems that the creator thread too dies - in turn, killing the reader filters first; then the subsequent filters - for convenience, to allow worker threads to sign off gracefully, we treat them as background threads.
                         Name = GetType().ToString(),
                         // Filter implementations need to use this field rather than hard coding their type name otherwise when inherited (like ReaderFilterB inheriting from ReaderFilter) we'll end up with classes sharing the same name
                         Priority = ThreadPriority.Lowest
                     };
        }
        #endregion ctor

        protected void FilterTrace(string methodName, string message, Exception e = null)
        {
            if (ProcessDescriptor .LogProvider != null)
            {
                string location = ProcessDescriptor .LogProvider.GetTypeMethodLabel(PipeDescriptor.PipeType +
                                                                    "." +
                                                                    GetType(), methodName);
                if (e == null)
                    ProcessDescriptor .LogProvider.Trace(location, message);
                else
                    ProcessDescriptor .LogProvider.Trace(location, message, e);

            }
        }

        public virtual void Attach(BlockingQueue<byte[]> inQueue, BlockingQueue<byte[]> outQueue)
        {
            InQueue = inQueue;
            OutQueue = outQueue;
            FilterTrace(MethodBase.GetCurrentMethod().Name, "** ATTACHED **");
        }

        public virtual void Start()
        {
            if (Thread != null && !Thread.IsAlive)
                Thread.Start();
        }

        public virtual byte[] FileLevelRestoreDequeue()
        {
            return OutQueue.Dequeue();
        }

        public virtual bool CloseQueue(bool join)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            FilterTrace(methodName, "Close queue called. Join = " + join);
            // Only readers close their output queue and stop their loop; other filters close their
            // input queue so their blocked dequeue can end.
            if (GetType().IsSubclassOf(typeof(ReaderFilter)))
            {
                FilterTrace(methodName, "Breaking reader filter queue");
                var reader = this as ReaderFilter;
                if (reader != null) reader.AbandonReaderFilter = true;
                BreakLoop = true;
                OutQueue.Close();
            }
            else
            {
                FilterTrace(methodName, "Closing filter queue");
                InQueue.Close();
            }
            FilterTrace(methodName, "Returning");
            // Returns false when the thread has not finished within one second; with join false it
            // always returns true.
            return !join || Thread.Join(1000);
        }

        public virtual void Join()
        {
            // it is legitimate to Join a thread that has not been started, in this case we do nothing 
            if (Thread.ThreadState == ThreadState.Unstarted)
                return;

            Thread.Join();
        }

        public bool Join(int timeout)
        {
            return Thread.Join(timeout);
        }

        /// <summary>
        /// Used to clear the input and output queues in case the process needs to exit prematurly.
        /// This insures the backup process will always exit the pipes. 
        /// </summary>
        public void DiscardAllQueueContents()
        {
            // This removes at most one item from each queue, which can unblock a waiting producer
            // or consumer.
            if (InQueue != null)
                InQueue.Dequeue();
            if (OutQueue != null)
                OutQueue.Dequeue();
        }

        public int GetCurrentQueueCount()
        {
            // Assumes at least one of the queues is attached, otherwise this throws.
            if (InQueue == null)
                return OutQueue.CurrentCount;
            if (OutQueue == null)
                return InQueue.CurrentCount;
            return Math.Max(InQueue.CurrentCount, OutQueue.CurrentCount);
        }

        public virtual Exception GetException()
        {
            return Error;
        }

        #region Resume


        /// <summary>
        /// A filter indicates before entering the first active state if it wants to be resumed
        /// by calling this method. If it throws an exception then the filter does not want to be resumed.
        /// </summary>
        public virtual void Initialize()
        {
        }

        /// <summary>
        /// A filter indicates that it wants to be resumed by overriding this method
        /// and doing whatever cleanup tasks are necessary before restarting.
        /// </summary>
        internal virtual void Cleanup()
        {
        }

        /// <summary>
        /// A filter indicates at which point (possibly original offset for example) it was up to
        /// by overriding this method. This only has to be calculated when the filter will be restarted.
        /// </summary>
        public virtual long ResumeOffset()
        {
            return 0;
        }

        /// <summary>
        /// All filters that must be restarted have a chance to discard any data past the current offset
        /// by overriding this method.
        /// </summary>
        public virtual void Resume(long offset)
        {
            FilterTrace(MethodBase.GetCurrentMethod().Name, "Reverted to offset " + offset);
        }

        public virtual long GetProgress()
        {
            return 0;
        }
        #endregion
        
        #region thread worker

        /// <summary>
        /// Each filter has its own independent thread. This is called by the thread to start the filter encapsulated thread handler. 
        /// The loop ends when BreakLoop is set.
        /// </summary>
        private void WorkerThread()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                // Throttling applies only to the filter at the position given by ProgressFilter in
                // the pipe's filter type list.
                var useProgress = PipeDescriptor.ProgressFilter == PipeDescriptor.FilterTypes.TakeWhile(filterType => filterType != GetType()).Count();
                var readerFilter = GetType().IsSubclassOf(typeof (ReaderFilter));
                ReaderFilter reader = null;
                if (readerFilter)
                    reader = this as ReaderFilter;
                while (BreakLoop == false)
                {
                    // Pause is polled every 200 ms, and Abort is still honoured while paused.
                    while (ProcessDescriptor .Control.Pause)
                    {
                        if (ProcessDescriptor .Control.Abort)
                            throw new OperationCanceledException("ABORTED");
                        Thread.Sleep(200);
                    }

                    // A reader waits here while a writer is retrying, still honouring Abort.
                    while (readerFilter && reader != null && reader.ReaderPauseForWriteRetries)
                    {
                        if (ProcessDescriptor .Control.Abort)
                            throw new OperationCanceledException("ABORTED");
                        Thread.Sleep(200);
                    }
                    if (ProcessDescriptor .Control.Abort)
                        throw new OperationCanceledException("ABORTED");

                    bytesTransferred = DoWork();

                    // throttling - only throttle if throttling is enabled, bytes are transferring and this is the key filter
                    if (useProgress && ProcessDescriptor .Details.Throttle > 0 && bytesTransferred > 0)
                    {
                        // The first transfer only starts the clock; throttling begins with the
                        // second.
                        if (startBlock == DateTime.MinValue)
                        {
                            startBlock = DateTime.Now;
                        }
                        else
                        {
                            var timetaken = DateTime.Now - startBlock;
                            // multiplying by 1000 turns the elapsed ms into seconds, giving bytes/s
                            var speed = bytesTransferred*1000d/timetaken.TotalMilliseconds;

                            // Sleep rises by 10 ms per block, capped at 1 s, while speed exceeds
                            // Throttle KB/s, and falls by 10 ms down to 0 otherwise.
                            sleeptime = speed > ProcessDescriptor .Details.Throttle*1024 ? Math.Min(sleeptime + 10, 1000) : Math.Max(sleeptime - 10, 0);
                            startBlock = DateTime.Now;
                            Thread.Sleep(sleeptime);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                FilterTrace(methodName, "Exception in Filter - OPERATION CANCELED. Setting Error.");
                // Cancellation is stored as a fresh exception so callers see a plain "ABORTED"
                // whatever inner message was thrown.
                Error = new OperationCanceledException("ABORTED");
            }
            catch (Exception e)
            {
                FilterTrace(methodName, "Exception in Filter. Setting Error.", e);
                Error = new Exception("ALTERR_FILTER_001" + "|^|" + GetType(), e);
            }
            finally
            {
                FilterTrace(methodName, "Exiting WorkerThread");
                // signal that this thread has finished and set whether the process was successful or not
                if (PipeDescriptor.SignalDoneOrError != null)
                    PipeDescriptor.SignalDoneOrError.Set();
                
                try
                {
                    // Cleanup runs after done is signalled, so its error is recorded only when no
                    // earlier error exists.
                    Cleanup();
                }
                catch (Exception e)
                {
                    if (Error == null)
                        Error = new Exception("ALTERR_FILTER_002" + "|^|" + GetType(), e);
                    else
                        FilterTrace(methodName, "Additional exception in CloseSession", e);
                }
            }
        }

        #endregion thread worker

        #region abstract methods

        /// <summary>
        /// This method performs the work of the filter when a buffer is dequeued from the inbound filter.
        /// </summary>
        protected abstract int DoWork();

        #endregion //abstract methods
    }

}
