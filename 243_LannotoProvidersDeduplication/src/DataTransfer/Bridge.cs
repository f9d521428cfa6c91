/*
 * Base class for stages that pass blocks across a buffer. Producers call PutBlock, which times
 * each put with a telemetry metric and then calls the subclass's PutBlockImplementation. PutError
 * records a failure through the subclass's SetError. Open must run before PutBlock, because Open
 * creates the cached metric that every put uses.
 */
using System;
using Lannoto.Base.Errors;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using static Lannoto.Common.DataTransfer.Tubes.Telemetry;
using Lannoto.Providers.Deduplication.Errors;

namespace Lannoto.Providers.Deduplication.DataTransfer {
    internal abstract class Bridge : TubeConnector {
        /// <summary>
        /// Wait limit that subclasses use when fetching a block; a null constructor argument falls
        /// back to the shared dedup default.
        /// </summary>
        public readonly TimeSpan GetBlockTimeout;
        private Metric cachedMetricPut;

        public abstract void PutBlockImplementation(BlockInfo block);

        protected Bridge(Tube innerTube, TimeSpan? getBlockTimeout = null)
            : base(innerTube) {
            this.GetBlockTimeout = getBlockTimeout.GetValueOrDefault(Lannoto.Contracts.Data.DataTransfer.Constants.DedupGetBlockTimeout);
        }

        public bool PutError(Exception ex) {
            if (ex == null) {
                throw new ArgumentNullException("ex");
            }
            Exception exception = WrappedException.Unwrap(ex);
            Tracer.Error("Setting error: (" + System.Threading.Thread.CurrentThread.Name + "/" + exception.GetType().FullName + ") " + exception.Message, this);
            // The stored exception goes through TubeException.Wrap, so an already wrapped one is
            // stored unchanged. Only a true result from SetError counts as closing with this
            // error; otherwise false is returned.
            if (this.SetError(Lannoto.Providers.Deduplication.Errors.TubeException.Wrap(ex)))
            {
                Tracer.Error("Closed with error", exception, this);
                return true;
            }
            // Compares the incoming exception object with the stored error, to tell a repeat of
            // the same failure from a different later one.
            if (WrappedException.ReferenceEquals(ex, this.Error)) {
                Tracer.Error("Subsequent identical error suppressed", this);
            }
            else {
                Tracer.Warn("Ignored subsequent error", exception, this);
            }
            return false;
        }

        protected abstract bool SetError(Exception exception);

        public abstract Exception Error {
            get;
        }

        public override void Open() {
            base.Open();
            this.cachedMetricPut = new Metric(Purposes.Put, this.Name, this.TelemetryFilename, this.ConcurrencyLevel);
        }

        public void PutBlock(BlockInfo block) {
            // The metric object is disposed when the put returns or throws, so the measured span
            // covers PutBlockImplementation only.
            using (Telemetry.GetOrCreateMetric(cachedMetricPut)) {
                this.PutBlockImplementation(block);
            }
        }

        protected override void ProcessBlock(BlockInfo block) {
        }
    }
}
