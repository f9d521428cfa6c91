/*
 * Runs the inner tube chain on a dedicated worker thread that drains blocks into the bounded queue
 * ahead of the consumer, so the queue size sets how far it reads ahead. The thread is created in
 * the constructor and started by Open. It opens the inner sections, pushes every block and then a
 * null block to end the stream; on failure it records the error through PutError. CloseSelf closes
 * the queue and waits for the thread before closing the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal class BridgeReadAhead : BridgeQueue {
        private Thread workerThread;

        public BridgeReadAhead(
            Tube innerTube,
            int readAheadCount,
            TimeSpan? getBlockTimeout = null)
            : base(innerTube, readAheadCount, getBlockTimeout) {
            this.workerThread = Threads.Create(this.DoWork, this.GetType().Name);
        }

        public override void Open() {
            base.Open();
            this.workerThread.Start();
        }

        protected override void CloseSelf(Deadline deadline) {
            this.Queue.Close(null);
            if (this.workerThread != null) {
                // If the thread does not finish by the deadline, a TimeoutException is thrown and
                // the thread reference is kept, so a later close waits on it again.
                if (this.workerThread.Join(deadline)) {
                    this.workerThread = null;
                }
                else {
                    throw new TimeoutException();
                }
            }
            base.CloseSelf(deadline);
        }

        /// <summary>
        /// Walks down from InnerTube through each TubeConnector's InnerTube; a section that is not
        /// a connector is still yielded and ends the walk. In the backup channel this yields
        /// TubeControl, then the splitter.
        /// </summary>
        protected IEnumerable<Tube> GetThreadTubeSections() {
            var t = InnerTube;
            while (t != null) {
                yield return t;
                t = (t as TubeConnector)?.InnerTube;
            }
        }
        
        protected internal override void OpenOnWorkerThread() {
            // Needs to be open in the order of the stuff,
            // parent must be open before we can open self.
            foreach (Tube t in GetThreadTubeSections().Reverse()) {
                t.OpenOnWorkerThread();
            }
            base.OpenOnWorkerThread();
        }

        protected internal override void CloseOnWorkerThread() {
            IList<Exception> errors = null;
            // Closes in the same innermost-first order, collecting each failure so every section
            // still gets closed before the errors are thrown together.
            foreach (Tube t in GetThreadTubeSections().Reverse()) {
                try {
                    t.CloseOnWorkerThread();
                }
                catch (Exception e) {
                    LannotoAggregateException.Aggregate(ref errors, e);
                }
            }
            try {
                base.CloseOnWorkerThread();
            }
            catch (Exception e) {
                LannotoAggregateException.Aggregate(ref errors, e);
            }
            LannotoAggregateException.Throw(errors);
        }

        private void DoWork() {
            try {
                this.OpenOnWorkerThread();
                this.InnerTube.Drain(b => this.PutBlock(b));
                this.PutBlock(null);
            }
            catch (Exception e) {
                try {
                    // The failure reaches the consumer as the queue's stored error; a failure
                    // while storing it is only traced.
                    this.PutError(e);
                }
                catch (Exception ex) {
                    Tracer.Error("Failed to transfer exception", ex, this);
                }
            }
            finally {
                IList<Exception> exceptions = null;
                try {
                    this.Queue.Close(null);
                }
                catch (Exception e) {
                    LannotoAggregateException.Aggregate(ref exceptions, e);
                }
                try {
                    this.CloseOnWorkerThread();
                }
                catch (Exception e) {
                    LannotoAggregateException.Aggregate(ref exceptions, e);
                }
                LannotoAggregateException.Throw(exceptions);
            }
        }
    }
}
