/*
 * Fills restored blocks from the mapping database. Each worker thread opens its own database
 * handle when it starts, looks up every block by source file id and source offset, and copies the
 * raw data location, payload, plaintext length and plaintext checksum onto the block. The handle
 * is disposed when that worker closes.
 */
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System;
	using Lannoto.Providers.Deduplication.Stores.Databases;
	using Lannoto.Providers.Deduplication.Utils;
	using Lannoto.Common.DataTransfer.Core;

	/// <inheritdoc />
	/// <summary>
	/// Used to populate the plaintext length and checksum on restore that were not saved when
	/// the block was uploaded to the cloud.
	/// </summary>
	internal class TubePopulatePlaintextChecksum : TubeConnector
	{
		private readonly string mappingDbPath;

		/// <summary>
		/// ThreadStatic gives each worker thread its own handle, shared by every instance of this
		/// class on that thread; ProcessBlock relies on OpenOnWorkerThread having run on the same
		/// thread.
		/// </summary>
		[ThreadStatic]
		private static MappingDatabase mappingDatabase;

		public TubePopulatePlaintextChecksum(Tube innerTube, string mappingDbPath, Telemetry telemetry)
			: base(innerTube)
		{
			this.Telemetry = telemetry;
			this.mappingDbPath = mappingDbPath;
		}

		protected internal override void OpenOnWorkerThread()
		{
			base.OpenOnWorkerThread();
			TubePopulatePlaintextChecksum.mappingDatabase = new MappingDatabase(this.mappingDbPath, this.Logger);
			TubePopulatePlaintextChecksum.mappingDatabase.Open(System.IO.FileMode.Open);
		}

		protected internal override void CloseOnWorkerThread()
		{
			System.Collections.Generic.IList<System.Exception> ex = null;

			// The database is released before the base close; any error from the base close is
			// collected and rethrown afterwards.
			TubePopulatePlaintextChecksum.mappingDatabase?.Dispose();
			TubePopulatePlaintextChecksum.mappingDatabase = null;

			try
			{
				base.CloseOnWorkerThread();
			}
			catch (System.Exception e)
			{
				Lannoto.Base.Errors.LannotoAggregateException.Aggregate(ref ex, e);
			}

			Lannoto.Base.Errors.LannotoAggregateException.Throw(ex);
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			if (block != null)
			{
				// The location is replaced with a new FolderBlockLocation built from the mapping,
				// not copied field by field into the existing one.
				var returnMapping = TubePopulatePlaintextChecksum.mappingDatabase.Read(block.SourceFileId, block.OffsetInSource, true);
				block.SharedBlock.Location = new FolderBlockLocation
				{
					RawDataFileId = returnMapping.SharedBlock.RawDataFileId,
					RawDataFileOffset = returnMapping.SharedBlock.RawDataFileOffset
				};
				block.Payload = returnMapping.Payload;
				block.SharedBlock.PlaintextLength = returnMapping.SharedBlock.PlaintextLength;
				block.PlaintextChecksum = returnMapping.PlaintextChecksum;
			}
		}
	}
}
