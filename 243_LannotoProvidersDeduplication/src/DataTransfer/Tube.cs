/*
 * Defines the pull-based unit of the transfer pipeline. GetBlock fetches a block from the tube's
 * source, then runs the tube's own ProcessBlock on it, timing each part under its own telemetry
 * metric. A null block marks the end of the stream and is still passed to ProcessBlock, so
 * overrides must accept null. Open must come before GetBlock. Close first closes dependants, then
 * the tube itself, and throws all collected failures together.
 */
using System;
using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    abstract class Tube : IDisposable
    {
        /// <summary>
        /// 120 × 60 × 1000 ms is two hours, the deadline Run and Dispose use when closing.
        /// </summary>
        private const int CloseTimeoutMilliseconds = 120 * 60 * 1000;

        public bool IsOpen { get; protected set; }

        /// <summary>
        /// Passed into the metrics built in Open, so it has to be set before opening to take
        /// effect.
        /// </summary>
        protected internal int ConcurrencyLevel = 1;

        protected internal Telemetry Telemetry;

        public string TelemetryFilename;

        protected Telemetry.Metric cachedMetricFetch;
        protected Telemetry.Metric cachedMetricProcess;

        /// <summary>
        /// The log of the tubes and channels that report through a log provider rather than the
        /// tracer; a tube given none logs nowhere.
        /// </summary>
        public Lannoto.Contracts.Interfaces.Logging.ILogProvider Logger { get; set; } = Lannoto.Contracts.Interfaces.Logging.BlankLogProvider.Instance;

        protected Tube(string filename, Telemetry telemetry)
        {
            Telemetry = telemetry;
            TelemetryFilename = filename;
        }

        /// <summary>
        /// The form of the tubes that log through a log provider.
        /// </summary>
        protected Tube(Lannoto.Contracts.Interfaces.Logging.ILogProvider logger, string filename, Telemetry telemetry)
            : this(filename, telemetry)
        {
            Logger = logger ?? Lannoto.Contracts.Interfaces.Logging.BlankLogProvider.Instance;
        }

        public virtual void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("Tube already open");

            // Metrics are built only once, so reopening after Close reuses them; a missing
            // Telemetry gets a fresh instance.
            Telemetry = Telemetry ?? new Telemetry();
            cachedMetricFetch = cachedMetricFetch ?? new Telemetry.Metric(Telemetry.Purposes.Fetch, Name, TelemetryFilename, ConcurrencyLevel);
            cachedMetricProcess = cachedMetricProcess ?? new Telemetry.Metric(Telemetry.Purposes.Process, Name, TelemetryFilename, ConcurrencyLevel);
            IsOpen = true;
        }

        
        /// <summary>
        /// A failure while closing dependants does not stop this tube's own close. IsOpen is
        /// cleared before CloseSelf, so CloseSelf runs at most once per open, even if it fails.
        /// Dependants are still asked to close on every call.
        /// </summary>
        public void Close(Deadline deadline)
        {
            System.Collections.Generic.IList<System.Exception> exceptionList = null;
            try
            {
                CloseDependants(deadline);
            }
            catch (System.Exception exception)
            {
                LannotoAggregateException.Aggregate(ref exceptionList, exception);
            }
            if (IsOpen)
            {
                IsOpen = false;
                try
                {
                    CloseSelf(deadline);
                }
                catch (System.Exception exception)
                {
                    Tracer.Error("Tube has failed to close");
                    LannotoAggregateException.Aggregate(ref exceptionList, exception);
                }
            }
            LannotoAggregateException.Throw(exceptionList);
        }

        internal protected virtual void CloseDependants(Deadline deadline)
        {
           
        }
        protected virtual void CloseSelf(Deadline deadline)
        {
            
        }

        /// <summary>
        /// A ProcessBlock failure is traced with the tube name and the block, then rethrown.
        /// </summary>
        public BlockInfo GetBlock()
        {
            BlockInfo block;
            using (Telemetry.GetOrCreateMetric(cachedMetricFetch))
            {
                block = FetchBlock();
            }

            using (Telemetry.GetOrCreateMetric(cachedMetricProcess))
            {
                try
                {
                    ProcessBlock(block);
                }
                catch
                {
                    Tracer.Error($"ProcessBlock failed for tube: {Name}", block);
                    throw;
                }
            }
            
            return block;
        }

        protected internal abstract BlockInfo FetchBlock();
        protected abstract void ProcessBlock(BlockInfo block);

        public virtual bool AllowsConcurrency { get { return false;} }

        public virtual string Name
        {
            get { return GetType().Name; }
        }

        internal protected virtual void OpenOnWorkerThread()
        {
        }
        internal protected virtual void CloseOnWorkerThread()
        {
        }

        /// <summary>
        /// Loops until GetBlock returns null; the callback sees only non-null blocks.
        /// </summary>
        public void Drain(Action<BlockInfo> processBlock = null)
        {
            BlockInfo block;
            do
            {
                block = GetBlock();
                if (processBlock != null && block != null)
                    processBlock(block);
            } while (block != null);
        }

        /// <summary>
        /// On failure the error is traced and rethrown without closing here; Dispose closes with
        /// the same two-hour deadline and only warns if that fails.
        /// </summary>
        public void Run(Action<BlockInfo> processBlock = null)
        {
            try
            {
                Open();
                Tracer.Info("Draining");
                Drain(processBlock);
                Tracer.Info("Closing");
                Close((Deadline)CloseTimeoutMilliseconds);
                Tracer.Info("Closed");
            }
            catch (Exception exception)
            {
                Tracer.Error("Run failed", WrappedException.Unwrap(exception));
                throw;
            }
        }


        public virtual void Dispose()
        {
            try
            {
                Close((Deadline)CloseTimeoutMilliseconds);
            }
            catch (Exception exception)
            {
                Tracer.Warn("Dispose failed", exception);
            }
        }
    }
}
