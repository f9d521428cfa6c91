namespace Lannoto.Common.DataTransfer.Tubes
{
    /// <summary>
    ///     Simple decorator for tubes which do not support concurrent operation on their own but should be treated as such.
    /// </summary>
    internal class TubeAllowConcurrent : TubeConnector
    {
        public TubeAllowConcurrent(Tube innerTube) : base(innerTube)
        {
        }

        protected internal override BlockSource FetchBlock()
        {
            lock (this)
            {
                return base.FetchBlock();
            }
        }

        protected override void ProcessBlock(BlockSource block)
        {
        }

        public override bool AllowsConcurrency
        {
            get { return true; }
        }
    }
}
