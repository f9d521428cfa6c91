/*
 * Base for tubes that wrap an inner tube. A fetch pulls an already processed block from the inner
 * tube, so the innermost step acts first and each wrapper adds its step afterwards. Opening and
 * closing start with the inner tube, and telemetry is taken from it.
 */
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    abstract class TubeConnector : Tube
    {
        public Tube InnerTube;

        protected TubeConnector(Tube innerTube) : base(null, null)
        {
            InnerTube = innerTube;
        }

        public void OpenInner()
        {
            InnerTube.Open();

            //Propagate telemetry back up
            Telemetry = InnerTube.Telemetry;
            TelemetryFilename = InnerTube.TelemetryFilename;
        }

        /// <summary>
        /// Opening the inner tube first lets base.Open build its metrics on the inner tube's
        /// Telemetry.
        /// </summary>
        public override void Open()
        {
            OpenInner();
            base.Open();
        }

        internal protected override BlockInfo FetchBlock()
        {
            return InnerTube.GetBlock();
        }

        public override bool AllowsConcurrency
        {
            get { return InnerTube.AllowsConcurrency; }
        }

        /// <summary>
        /// Follows InnerTube while it is a connector and returns the last connector reached, whose
        /// inner tube is null or a plain tube.
        /// </summary>
        public TubeConnector InnerMostConnector
        {
            get
            {
                // Get to the very deepest one.
                var result = this;
                while (true)
                {
                    var connector = result.InnerTube as TubeConnector;
                    if (connector == null)
                        return result;
                    result = connector;
                }
            }
        }

        internal protected override void CloseDependants(Deadline deadline)
        {
            InnerTube.Close(deadline);
        }
        public override void Dispose()
        {
            InnerTube.Dispose();
            base.Dispose();
        }
    }
}
