/*
 * Runs one delegate on each non-null block after the inner tube has produced it, so a pipeline can
 * insert a step without a dedicated tube class.
 */
using Lannoto.Common.DataTransfer.Core;
using System;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    /// <summary>
    /// A tube meant for calling a single op
    /// </summary>
    internal class TubeBlockOperation : TubeConnector
    {
        private readonly string name;

        private readonly Action<BlockInfo> blockOperation;

        public TubeBlockOperation(Tube innerTube, string name,  Action<BlockInfo> blockOperation)
            : base(innerTube)
        {
            this.name = name;
            this.blockOperation = blockOperation;
        }


        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null)
                blockOperation(block);
        }

        /// <summary>
        /// Appends the label to the type name, for example TubeBlockOperation:TrackTreatedBlock, so
        /// metrics and error traces can tell the operations apart.
        /// </summary>
        public override string Name => $"{base.Name}:{name}";
    }
}
