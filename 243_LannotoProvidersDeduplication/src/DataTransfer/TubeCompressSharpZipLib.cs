/*
 * Compresses the payload of blocks that need treatment through CompressStream, writing into pooled
 * memory streams instead of a new buffer for each block.
 */
using System;
using System.IO;
using Lannoto.Base.Collections;
using Lannoto.Base.Streams;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Core.Collections;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
    class TubeCompressSharpZipLib : TubeConnector
    {
        private readonly Pool<MemoryStream> memStreamPool;

        public TubeCompressSharpZipLib(Tube innerTube, int dedupMaxBlockSize = 1024 * 1024, int degreeOfParallelism = 1)
            : base(innerTube)
        {
            // Each pooled stream starts with room for twice the maximum block size (2 MiB with the
            // 1 MiB default) and is emptied on release; the pool size follows degreeOfParallelism.
            this.memStreamPool = new Pool<MemoryStream>(() => new MemoryStream(dedupMaxBlockSize * 2), ms => { ms.Position = 0; ms.SetLength(0); }, degreeOfParallelism);
        }

        protected override void ProcessBlock(BlockInfo block)
        {
            if (block != null && block.NeedsTreatment)
            {
                MemoryStream ms = this.memStreamPool.ObtainItem();
                // The memory stream is read after the compressor is disposed, so it has to stay
                // open.
                using (var zoutput = new CompressStream(ms, CompressStream.CompMode.Compress, true))
                {
                    zoutput.Write(block.Payload, 0, block.Payload.Length);
                }
                // GetBuffer can be longer than the data, so only Position bytes, the compressed
                // length, are copied before the stream returns to the pool.
                block.Payload = new byte[ms.Position];
                Buffer.BlockCopy(ms.GetBuffer(), 0, block.Payload, 0, (int)ms.Position);

                this.memStreamPool.ReleaseItem(ms);
            }
        }
    }
}
