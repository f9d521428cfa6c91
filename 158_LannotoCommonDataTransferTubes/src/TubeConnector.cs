using Lannoto.Common.Core;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     A TubeConnector is just another tube which can connect to other tubes, just like a tee connector connects two
    ///     stubs of a pipe together. The TubeConnector doesn't function as a tube itself.
    /// </summary>
    internal abstract class TubeConnector : Tube
    {
        public Tube InnerTube;

        protected TubeConnector(Tube innerTube) : base(null, null)
        {
            InnerTube = innerTube;
        }

        public void OpenInner()
        {
            InnerTube.Open();
            Telemetry = InnerTube.Telemetry;
            TelemetryFilename = InnerTube.TelemetryFilename;
        }

        public override void Open()
        {
            OpenInner();
            base.Open();
        }

        protected internal override BlockSource FetchBlock()
        {
            return InnerTube.GetBlock();
        }

        public override bool AllowsConcurrency
        {
            get { return InnerTube.AllowsConcurrency; }
        }

        public TubeConnector InnerMostConnector
        {
            get
            {
                var connector = this;
                while (true)
                {
                    var c = connector.InnerTube as TubeConnector;
                    if (c == null)
                        return connector;

                    connector = c;
                }
            }
        }

        protected internal override void CloseDependants(Deadline deadline)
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
