/*
 * Stops a pipeline on request. It listens for control state changes, and once an abort is seen,
 * every later fetch throws a wrapped OperationCanceledException instead of pulling from the inner
 * tube. It also stamps each block with the configured processing deadline.
 */
using System;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    internal class TubeControl : TubeConnector
    {
        private readonly TimeSpan timeout;
        private bool abortPending;
        private OperationCanceledException abortException;
        
        public TubeControl(Tube innerTube, IControlEvents control, TimeSpan timeout)
            : base(innerTube)
        {
            this.timeout = timeout;
            if (control != null)
            {
                control.StateChange += ControlOnStateChange;
                // An abort already in force at construction takes effect without waiting for a
                // state change.
                abortPending = control.CurrentState == ControlEventArgs.State.Abort;
            }
        }

        internal protected override BlockInfo FetchBlock()
        {
            if (abortPending)
            {
                Tracer.Info("Abort is pending, throwing OperationCanceledException");
                // The exception is created once under the lock and is thrown and caught so it
                // carries a stack trace. Later fetches rethrow the same instance, wrapped again
                // each time.
                lock (this)
                {
                    if (abortException == null)
                    {
                        try
                        {
                            throw new OperationCanceledException("ABORTED");
                        }
                        catch (OperationCanceledException ex)
                        {
                            abortException = ex;
                        }
                    }
                }
                throw Errors.TubeException.Wrap(abortException);
            }
            return InnerTube.GetBlock();
        }

        private void ControlOnStateChange(object sender, ControlEventArgs controlEventArgs)
        {
            try
            {
                // Only Abort is acted on; other states leave abortPending as it is, and the
                // handler swallows any failure.
                if (controlEventArgs.NewState == ControlEventArgs.State.Abort)
                {
                    Tracer.Info("Received ABORT");
                    abortPending = true;
                }
            }
            catch (Exception)
            {
            }
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null)
                block.ProcessingDeadline = timeout;
        }
    }
}
