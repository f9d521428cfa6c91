#region Using_Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Utilities.Queues;
using Lannoto.Providers.V6DT.Filters;

#endregion

namespace Lannoto.Providers.V6DT.Pipes
{
	/// <summary>
	/// Represents a pipe, which is a set of filters with defined action on that pipe.
	/// This is the middle layer of the v6 data components - the bottom layer is a filter and the top layer is the V6 data provider itself.
	/// </summary>
	internal class Pipe
	{
		#region Private Members

		/// <summary>
		/// The off host process specific descriptor
		/// </summary>
		private readonly ProcessDescriptor processDescriptor;

		/// <summary>
		/// The pipe specific descriptor.
		/// </summary>
		private readonly PipeDescriptor pipeDescriptor;

		/// <summary>
		/// The converter filters.
		/// </summary>
		private readonly List<Filter> filterList;
		#endregion

	    /// <summary>
	    /// Progress values passed to ProgressEvent handlers. CurrentProgress already includes the
	    /// descriptor's PreviousProgress, and TotalProgress is always ProgressMax.
	    /// </summary>
	    public class PipeProgressEventArgs : EventArgs
	    {
	        public readonly long CurrentProgress;
	        public readonly long TotalProgress;

	        public PipeProgressEventArgs(long currentProgress, long totalProgress)
	        {
	            CurrentProgress = currentProgress;
	            TotalProgress = totalProgress;
	        }
	    }

		/// <summary>
		/// Creates a new instance of the pipe object.
		/// </summary>
		/// <param name="processDescriptor">The process descriptor.</param>
		/// <param name="pipeType">The pipe descriptor.</param>
		public Pipe(ProcessDescriptor processDescriptor, PipeProperties.PipeType pipeType)
		{
			this.processDescriptor = processDescriptor;
			// First throws InvalidOperationException when the process descriptor holds no
			// descriptor of this pipe type.
			this.pipeDescriptor = processDescriptor.PipeDescriptors.First(descriptor => descriptor.PipeType == pipeType);
			filterList = new List<Filter>();
		}

        public event EventHandler<PipeProgressEventArgs> ProgressEvent;
        private void PipeTrace(string methodName, string message, Exception e = null)
        {
            if (processDescriptor.LogProvider != null)
            {
                string methodLabel = processDescriptor.LogProvider.GetTypeMethodLabel(this.GetType().ToString() + "." + pipeDescriptor.PipeType.ToString(), methodName, null);

                if (e == null)
                    processDescriptor.LogProvider.Trace(methodLabel, message);
                else
                    processDescriptor.LogProvider.Trace(methodLabel, message, e);
            }
        }
		public void PushBlockFromRbt(byte[] block)
		{
			// IsSubclassOf is false for ServerSideReceiver itself, so only derived receivers
			// accept pushed blocks. Any other first filter drops the block silently. An empty
			// filter list throws here.
			if (!filterList[0].GetType().IsSubclassOf(typeof(ServerSideReceiver)))
				return;
			var receiverFilter = filterList[0] as ServerSideReceiver;
			receiverFilter?.PushBlock(block);
		}

        public byte[] GetBlockForFlr(long origOffset)
		{
			// This is an exact type match, so a subclass of OnePassFilterFlr does not qualify.
			if (filterList[0].GetType() != typeof(OnePassFilterFlr))
				return null;
            var flrFilter = filterList[0] as OnePassFilterFlr;
            flrFilter?.FlrRequest(origOffset);
			// An offset of -1 is still passed to FlrRequest, but no block is dequeued for it.
			if (origOffset == -1)
			    return null;
			// The requested block is taken from the last filter in the chain.
			return filterList[filterList.Count - 1].FileLevelRestoreDequeue();
		}

		/// <summary>
		///     Creates the filters.
		/// </summary>
		public void CreateFilters()
		{
			string methodName = MethodBase.GetCurrentMethod().Name;
			// Each filter type needs a public constructor taking (ProcessDescriptor,
			// PipeDescriptor).
			foreach (Type filterType in pipeDescriptor.FilterTypes)
				filterList.Add(Activator.CreateInstance(filterType, processDescriptor, this.pipeDescriptor) as Filter);
			int idx = 0;
			var newQueue = new List<BlockingQueue<byte[]>>();
			try
			{
				foreach (Filter filter in filterList)
				{
					filter.Initialize();
					newQueue.Add(new BlockingQueue<byte[]>(4));
					newQueue.Add(new BlockingQueue<byte[]>(4));
					idx++;
					// Two queues are added per filter but idx advances by one, so filter i is
					// attached to queues i and i+1. Each filter's second queue is therefore the
					// next filter's first. With three filters: (q0,q1), (q1,q2), (q2,q3).
					filter.Attach(newQueue[idx - 1], newQueue[idx]);
				}
			}
			catch
			{
				PipeTrace(methodName, "INITIALISE OF A FILTER FAILED");
				try
				{
					// Cleanup runs on every created filter, including those not yet initialised. A
					// cleanup failure is only logged, so the rethrow below keeps the original
					// initialisation exception.
					foreach (Filter filter in filterList)
						filter.Cleanup();
				}
				catch (Exception e)
				{
					PipeTrace(methodName, "INITIALISE OF A PIPE FAILED - CLEANUP ALSO LOGGED EXCEPTION", e);
				}
				throw;
			}
		}

		/// <summary>
		///     Runs the pipe.
		/// </summary>
		public void Run()
		{
			// get method name for logging
			string methodName = MethodBase.GetCurrentMethod().Name;
            PipeTrace(methodName, "Pipe Run... (" + pipeDescriptor.PipeType.ToString() + ")");
            bool failed = false;
			try
			{
				foreach (Filter filter in filterList)
                    filter.Start();

                long previousProgress = 0;
				processDescriptor.Control.PipeRunning = true;
                // Polls every 200 ms so resume requests and progress updates are handled while
                // waiting for the done-or-error signal.
                while (!pipeDescriptor.SignalDoneOrError.WaitOne(200))
				{
                    // see if we need to do a resume
                    //
                    if (pipeDescriptor.SignalResume.WaitOne(1))
                    {
                        PipeTrace(methodName, "Resume required signal received!!!");

                        // pause the retry count on any writer pipes
                        if (filterList[0].GetType().IsSubclassOf(typeof(ReaderFilter)))
                        {
                            var readerFilter = filterList[0] as ReaderFilter;
                            if (readerFilter != null)
                                readerFilter.ReaderPauseForWriteRetries = true;
                        }
                        else
                        {
                            // Resume is only supported when the first filter derives from
                            // ReaderFilter. This exception reaches the catch below and is wrapped
                            // in ALTERR_DATAPIPE_001.
                            throw new Exception("ALTERR_PIPE_523");
                        }

                        bool unPause = false;
                        try
                        {

                            // drain the pipe
                            //
                            PipeTrace(methodName, "Draining filters...");
                            // Waits for each filter's queue to empty, in list order. An abort ends
                            // the wait without draining.
                            foreach (Filter filter in filterList)
                                while ((filter.GetCurrentQueueCount() != 0) && (!processDescriptor.Control.Abort))
                                    Thread.Sleep(10);

                            // sleep for one second to allow active filter load to complete
                            Thread.Sleep(TimeSpan.FromMilliseconds(1000));
                            PipeTrace(methodName, "Filters drained.");


                            // get the revert offset
                            long offsetToRevertTo = filterList[filterList.Count - 1].ResumeOffset();
                            PipeTrace(methodName, "Offset to revert to: " + offsetToRevertTo.ToString());

                            // do a resume on all filters
                            foreach (Filter filter in filterList)
                            {
                                PipeTrace(methodName, "Resuming filter");
                                // Every filter restarts from the same offset, the one reported by
                                // the last filter.
                                filter.Resume(offsetToRevertTo);
                            }

                            unPause = true;
                        }

                        finally
                        {
                            // The reader is unpaused even when draining or resuming threw, so it
                            // never stays paused. The exception still propagates to the outer
                            // catch.
                            PipeTrace(methodName, "Unpausing reader filter (" + unPause + ")");

                            // unpause the waiting for retries when we've completed
                            var readerFilter = filterList[0] as ReaderFilter;
                            if (readerFilter != null)
                                readerFilter.ReaderPauseForWriteRetries = false;
                        }

                        PipeTrace(methodName, "Resume completed");
                    }

                    // check if we need to update progress
                    long currentProgress = pipeDescriptor.PreviousProgress + filterList[pipeDescriptor.ProgressFilter].GetProgress();
					// Raised only when the value changed since the last event.
					if ((ProgressEvent != null) && (previousProgress != currentProgress))
					{
						ProgressEvent(this, new PipeProgressEventArgs(currentProgress, pipeDescriptor.ProgressMax));
					    previousProgress = currentProgress;
					}
				}
                PipeTrace(methodName, "Pipe Run completed OK. Last progress = " + previousProgress.ToString());
			}
			catch (Exception ex)
			{
				failed = true;
                PipeTrace(methodName, "Main Pipe.Run try block threw exception... passing up");
                // Any failure, including a filter start or resume error, is wrapped here. Setting
                // failed makes DrainQueues force the queues closed instead of draining them.
                throw new Exception("ALTERR_DATAPIPE_001", ex);
			}
			finally
			{
                PipeTrace(methodName, "Calling Drain Queues with failed = " + failed);
                // free all the queues
                Exception errorInDrain = DrainQueues(failed);

                // A throw from this finally replaces any exception already in flight from the
                // catch above.
                if (errorInDrain != null)
                {
                    PipeTrace(methodName, "Drain queues completed with drain error");

                    // else there's an error in the drain - if the pipe failed then it's probably caused be the opposite error
                    if (!failed) // only throw the drain error if the pipe passed
                        throw errorInDrain;
                    else
                        PipeTrace(methodName, "Additional exception in DrainQueues apart from main exception", errorInDrain);
                }
                else
				{
					// check for user abort
					if (processDescriptor.Control.Abort)
						throw new OperationCanceledException("ABORTED");

					// one last send a progress WITHOUT any exceptions being thrown as that could spoil the return
					// from a cleaned up job
					try
					{
                        // Reports ProgressMax as both current and total, except for the two
                        // incremental delta pipe types.
                        if ((ProgressEvent != null) && (pipeDescriptor.PipeType != PipeProperties.PipeType.LocalRdBackupIncrementalDelta) && (pipeDescriptor.PipeType != PipeProperties.PipeType.ServerRdBackupIncrementalDelta)) 
                            ProgressEvent(this, new PipeProgressEventArgs(pipeDescriptor.ProgressMax, pipeDescriptor.ProgressMax));
                    }
					catch { }
                }
            }
		}

        /// <summary>
        /// Checks each filter for any error and returns the first one. Returns null if no error.
        /// </summary>
        /// <returns></returns>
        private Exception CheckFilterErrors()
        {
            // Returns the error of the first filter in list order; errors from later filters are
            // not reported.
            return filterList.Where(filter => filter.GetException() != null).Select(filter => filter.GetException()).FirstOrDefault(); 
        }

        /// <summary>
        /// Drains all queues, if there are no aborts or errors. Otherwise always close the queue.
        /// </summary>
        /// <param name="failed">TRUE if pipe if failing and we should always close the queue</param>
        /// <returns>An exception if there was an error draining the queue</returns>
        private Exception DrainQueues(bool failed)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                PipeTrace(methodName, "Draining queues. Previous fail = " + failed);
                Exception filterError;
                // The graceful drain runs only if no filter has reported an error and the run
                // itself did not fail.
                if ((filterError = CheckFilterErrors()) == null && !failed)
                {
                    //
                    // DRAIN THE QUEUES
                    //
                    foreach (Filter filter in filterList)
                    {
                        PipeTrace(methodName, "Draining: " + filter.GetType().ToString());
                        // CloseQueue(true) is retried every 10 ms until it reports the queue
                        // closed. A filter error ends the wait for this filter and is rechecked
                        // for each following one.
                        while (!filter.CloseQueue(true))
                        {
                            Thread.Sleep(10);
                            filterError = CheckFilterErrors();
                            if (filterError != null)
                                break;
                        }
                        PipeTrace(methodName, "Drained");
                    }
                }
                if (filterError != null || failed)
                {
                    //
                    // ERROR - FORCE QUEUES CLOSED
                    //
                    foreach (Filter filter in filterList)
                    {
                        PipeTrace(methodName, "Closing queue: " + filter.GetType().ToString());
                        // Every queue is closed before the first Join below, so a filter blocked
                        // on a later queue is released before it is joined.
                        filter.CloseQueue(false);
                        PipeTrace(methodName, "Closed");
                    }

                    foreach (Filter filter in filterList)
                    {
                        PipeTrace(methodName, "Joining: " + filter.GetType().ToString());
                        filter.Join();
                        PipeTrace(methodName, "Joined");
                    }
                }

                // On the graceful path an error may have appeared while draining, so the filters
                // are checked again.
                if (filterError == null)
                    filterError = CheckFilterErrors();
                if (filterError != null)
                {
                    PipeTrace(methodName, "Draining queues returning filter error");
                    // Exact type check: cancellation is returned unwrapped so Run can surface it
                    // as such. Derived types such as TaskCanceledException are wrapped.
                    if (filterError.GetType() == typeof(OperationCanceledException))
                        return filterError;
                    else
                        return new Exception("ALTERR_DATAPIPE_005", filterError);
                }

                PipeTrace(methodName, "No errors found in filters");
                return null;
            }
           catch (Exception e)
            {
                PipeTrace(methodName, "Exception while draining Queues");
                // Errors while draining are returned rather than thrown, so Run decides whether
                // they replace the main exception.
                return new Exception("ALTERR_DATAPIPE_006", e);
            }
            finally
            {
                //
                // Clean up.
                //
                if (pipeDescriptor.SignalDoneOrError != null)
                    pipeDescriptor.SignalDoneOrError.Close();
                if (pipeDescriptor.SignalResume != null)
                    pipeDescriptor.SignalResume.Close();
                // The signals are closed and cleared however draining ends, so a second Run on
                // this descriptor would fail at the done-or-error wait.
                pipeDescriptor.SignalDoneOrError = null;
                pipeDescriptor.SignalResume = null;
            }
		}
	}
}
