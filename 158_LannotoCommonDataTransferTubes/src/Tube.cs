using System;
using Lannoto.Common.Core;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     A Tube is the core of DataTransfer. It is an object acts like an endless conveyor belt of data. It is “endless”
    ///     because the tube’s end-user keeps asking for more and more data until the tube doesn't have any more. Each bite the tube
    ///     gives to the end-user is a Block object. Tubes can be chained together and thus form a series of processing steps.
    ///     There's one tube for compression, encryption, getting the source data, and so on.
    /// </summary>
    internal abstract class Tube : IDisposable
    {
        protected internal Telemetry Telemetry;
        public string TelemetryFilename;
        protected Telemetry.Metric cachedMetricFetch, cachedMetricProcess;

        #region Abstract / Virtual Methods / Properties

        /// <summary>
        ///     Whether the tube is opened or closed
        /// </summary>
        public bool IsOpen { get; protected set; }

        /// <summary>
        ///     Return the next block of data
        /// </summary>
        /// <returns></returns>
        protected internal abstract BlockSource FetchBlock();

        /// <summary>
        ///     Perform an operation on the block after it has been fetched, but before returning it to the end-user
        /// </summary>
        /// <param name="block"></param>
        protected abstract void ProcessBlock(BlockSource block);

        #endregion

        protected internal int ConcurrencyLevel = 1;

        protected Tube(string filename, Telemetry telemetry)
        {
            Telemetry = telemetry;
            TelemetryFilename = filename;
        }

        #region Open / Immediately close (Dispose)

        /// <summary>
        ///     Open the Tube for processing, initialize all dependant resources
        /// </summary>
        public virtual void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("Tube already open");

            Telemetry = Telemetry ?? new Telemetry();
            cachedMetricFetch = cachedMetricFetch ??
                                new Telemetry.Metric(Telemetry.Purposes.Fetch, Name, TelemetryFilename,
                                    ConcurrencyLevel);
            cachedMetricProcess = cachedMetricProcess ??
                                  new Telemetry.Metric(Telemetry.Purposes.Process, Name, TelemetryFilename,
                                      ConcurrencyLevel);

            IsOpen = true;
        }

        /// <summary>
        ///     Close the tube, dispose any dependant resources.
        /// </summary>
        /// <param name="deadline"></param>
        public void Close(Deadline deadline)
        {
            Aggregator a = null;

            try
            {
                CloseDependants(deadline);
            }
            catch (Exception ex)
            {
                Aggregator.Aggregate(
                    ref a,
                    ex
                    );
            }

            if (IsOpen)
            {
                try
                {
                    CloseSelf(deadline);
                    IsOpen = false;
                }
                catch (Exception ex)
                {
                    Tracer.Error("Tube has failed to close", this, "Close");
                    Aggregator.Aggregate(
                        ref a,
                        ex
                        );
                }
            }

            Aggregator.ThrowIfAny(a);
        }

        protected internal virtual void CloseDependants(Deadline deadline)
        {
        }

        protected virtual void CloseSelf(Deadline deadline)
        {
        }

        #endregion

        #region Fetch and ProcessBlock a block

        /// <summary>
        ///     Retrieve the next block of data from this tube. The return type is BlockSource, because the type of
        ///     the block is irrelevant, but all implementations much work with the given source block.
        /// </summary>
        /// <returns></returns>
        public BlockSource GetBlock()
        {
            BlockSource block;

            using (Telemetry.GetOrCreateMetric(cachedMetricFetch))
            {
                block = FetchBlock();
            }

            using (Telemetry.GetOrCreateMetric(cachedMetricProcess))
            {
                try
                {
                    ProcessBlock(block);
                    return block;
                }
                catch
                {
                    Tracer.Fatal("An error occurred in the tube: " + Name, block, this, "GetBlock");

                    throw;
                }
            }
        }

        #endregion

        #region Concurrency helpers

        /// <summary>
        ///     Informs the caller whether this tube in itself supports concurrency, so calls from multiple threads can be made
        /// </summary>
        public virtual bool AllowsConcurrency
        {
            get { return false; }
        }

        public virtual string Name
        {
            get { return GetType().Name; }
        }

        public override string ToString()
        {
            return Name;
        }

        protected internal virtual void OpenOnWorkerThread()
        {
        }

        protected internal virtual void CloseOnWorkerThread()
        {
        }

        #endregion

        #region Draining/Running a tube

        /// <summary>
        ///     Drains the contents of this tube additionally calling the given action on each block
        /// </summary>
        /// <param name="processBlock">optional operation to perform on each block</param>
        public void Drain(BlockSource.Operation processBlock = null)
        {
            BlockSource block;
            do
            {
                block = GetBlock();

                if (processBlock != null && block != null)
                {
                    processBlock(block);
                }
            } while (block != null);
        }

        public void Run(BlockSource.Operation processBlock = null)
        {
            try
            {
                Open();

                Tracer.Debug("Draining", this, "Run");
                Drain(processBlock);

                Tracer.Debug("Closing", this, "Run");
                Close(2 /* hours */ * 60 /* minutes */ * 60 * 1000);

                Tracer.Debug("Closed", this, "Run");
            }
            catch (Exception ex)
            {
                Tracer.Fatal("Run failed", ex, this, "Run");
                throw;
            }
        }

        #endregion

        public virtual void Dispose()
        {
            try
            {
                Close(2 /* hours */ * 60 /* minutes */ * 60 * 1000);
            }
            catch (Exception ex)
            {
                Tracer.Warn("Dispose failed", ex, this, "Dispose");
            }
        }
    }
}
