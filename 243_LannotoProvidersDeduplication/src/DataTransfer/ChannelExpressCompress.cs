using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System.IO;
	using Lannoto.Base.Errors;
	using Lannoto.Base.Streams;
	using Lannoto.Base.Utilities;
	using Lannoto.Contracts.Data.DataTransfer.Dedup;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Utils;

	/// <inheritdoc />
	/// <summary>Compress a source stream to a destination stream.</summary>
	internal class ChannelExpressCompress : TubeConnector
	{
		private readonly TubeExpressChecksum plaintextTubeChecksum;

		/// <summary>Initializes a new instance of the
		/// <see cref="ChannelExpressCompress"/>
		/// class.</summary>
		/// <param name="sourceStream">The source stream.</param>
		/// <param name="destinationStream">The destination stream.</param>
		/// <param name="threadCount">The parallel thread count.</param>
		/// <param name="logger">The logger.</param>
		/// <param name="filename">The filename.</param>
		/// <param name="compression">The compression.</param>
		/// <param name="encKey">The optional encryption key.</param>
		/// <param name="telemetry">The optional telemetry.</param>
		/// <param name="leaveSourceStreamOpen">If <c>true</c>, don't close the source
		/// stream.</param>
		/// <param name="leaveDestinationStreamOpen">If <c>true</c>, don't close the
		/// destination stream.</param>
		public ChannelExpressCompress(System.IO.Stream sourceStream, System.IO.Stream destinationStream, int threadCount, ILogProvider logger, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveSourceStreamOpen = false, bool leaveDestinationStreamOpen = false)
			: base(null)
		{
			// Both streams are wrapped in 2 MB buffers unless they are already buffered the right
			// way, so the parallel stages do not issue many small I/O calls.
			if (!(sourceStream is ReadBufferedStream))
			{
				sourceStream = new ReadBufferedStream(sourceStream, 2 * 1024 * 1024, logger);
			}
			if (!(destinationStream is WriteBufferedStream))
			{
				destinationStream = new WriteBufferedStream(destinationStream, 2 * 1024 * 1024, logger);
			}

			Tube tubeReader = new TubeStreamReader(sourceStream, filename, telemetry, logger, 2 * 1024 * 1024, leaveSourceStreamOpen);

			// The plaintext hash is taken before the read-ahead bridge, in stream order, so it
			// covers the source bytes exactly as read.
			this.plaintextTubeChecksum = new TubeExpressChecksum(tubeReader);
			tubeReader = this.plaintextTubeChecksum;

			tubeReader = new BridgeReadAhead(tubeReader, threadCount);

			// The inner chain is compress and then optionally encrypt, so encryption always runs
			// on the compressed data.
			TubeConnector tubeCompress = new TubeCompress(null, compression, 1 * 1024 * 1024, threadCount);
			if (encKey != null)
			{
				tubeCompress = new TubeEncrypt(tubeCompress, encKey);
			}

			// BridgeHeapOrdered gives results back in source order even though blocks are
			// compressed on threadCount threads, so the output stream is written in sequence.
			Bridge bridgeHeap = new BridgeHeapOrdered(tubeCompress, threadCount);
			Tube tubeParallelCompress = new TubeParallel(tubeReader, bridgeHeap, threadCount);
			// The second checksum covers the treated output after ordering, and the writer
			// receives both hashes.
			var tcsChecksum = new TubeExpressChecksum(tubeParallelCompress);
			tubeParallelCompress = tcsChecksum;
			Tube tubeWriter = new TubeExpressStreamWriter(tubeParallelCompress, destinationStream, true, this.plaintextTubeChecksum, tcsChecksum, null, leaveDestinationStreamOpen);

			this.InnerTube = tubeWriter;
		}

		/// <summary>
		/// This overload closes both streams it opens. FileMode.CreateNew makes it fail if the
		/// destination already exists.
		/// </summary>
		public ChannelExpressCompress(string sourcePath, string destinationPath, int threadCount, ILogProvider logger, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null)
			: this(new CompatibleFileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.SequentialScan, logger), new CompatibleFileStream(destinationPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, Lannoto.Base.IO.FileOp.FileAttrib.RandomAccess, logger), threadCount, logger, destinationPath, compression, encKey, telemetry)
		{
		}

		/// <summary>Initializes a new instance of the
		/// <see cref="ChannelExpressCompress"/>
		/// class.</summary>
		/// <param name="sourceStream">The source stream.</param>
		/// <param name="destinationPath">The destination path.</param>
		/// <param name="threadCount">The parallel thread count.</param>
		/// <param name="logger">The logger.</param>
		/// <param name="compression">The compression.</param>
		/// <param name="encKey">The encryption key.</param>
		/// <param name="telemetry">The telemetry.</param>
		/// <param name="leaveOpen">If <c>true</c>, don't close the source stream.</param>
		public ChannelExpressCompress(System.IO.Stream sourceStream, string destinationPath, int threadCount, ILogProvider logger, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
			: this(sourceStream, new CompatibleFileStream(destinationPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, Lannoto.Base.IO.FileOp.FileAttrib.RandomAccess, logger), threadCount, logger, destinationPath, compression, encKey, telemetry, leaveOpen)
		{
		}

		/// <summary>Initializes a new instance of the
		/// <see cref="ChannelExpressCompress"/>
		/// class.</summary>
		/// <param name="sourcePath">The source path.</param>
		/// <param name="destinationStream">The destination stream.</param>
		/// <param name="threadCount">The parallel thread count.</param>
		/// <param name="logger">The logger.</param>
		/// <param name="filename">The filename used for telemetry. Different from the
		/// destinationPath.</param>
		/// <param name="compression">The compression.</param>
		/// <param name="encKey">The optional encryption key.</param>
		/// <param name="telemetry">The optional telemetry.</param>
		/// <param name="leaveOpen">If <c>true</c>, don't close the destination stream.</param>
		public ChannelExpressCompress(string sourcePath, System.IO.Stream destinationStream, int threadCount, ILogProvider logger, string filename, CompressionAlgorithm compression, EncryptionKey encKey = null, Telemetry telemetry = null, bool leaveOpen = false)
			: this(new CompatibleFileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, Lannoto.Base.IO.FileOp.FileAttrib.SequentialScan, logger), destinationStream, threadCount, logger, filename, compression, encKey, telemetry, false, leaveOpen)
		{
		}

		/// <summary>Gets the plain text hash.</summary>
		/// <value>The plain text hash.</value>
		public byte[] PlaintextHash => this.plaintextTubeChecksum.Hash;

		/// <summary>Does nothing.</summary>
		/// <param name="block">The block ignored.</param>
		protected override void ProcessBlock(BlockInfo block)
		{
			// Do nothing
		}
	}
}
