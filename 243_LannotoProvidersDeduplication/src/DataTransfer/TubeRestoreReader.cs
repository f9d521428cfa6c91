/*
 * Produces the blocks to restore by enumerating the mapping database entries for one source file.
 * Blank blocks are skipped, and null is returned once the entries run out. The enumeration starts
 * on the first fetch and is disposed on close.
 */
using System.Collections.Generic;
using Lannoto.Common.Core;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Store.Contracts;

namespace Lannoto.Providers.Deduplication.DataTransfer
{
	internal class TubeRestoreReader : Tube
	{
		private IEnumerator<BlockInfo> _enumerator;
		private readonly IMappingDatabase _mappingDatabase;
		private readonly SourceFile _sourceFile;

		public long FileSize => _sourceFile.Size;

		public TubeRestoreReader(IMappingDatabase mappingDatabase, SourceFile sourceFile, string filename, Telemetry telemetry)
			: base(filename, telemetry)
		{
			_mappingDatabase = mappingDatabase;
			_sourceFile = sourceFile;
		}

		protected internal override BlockInfo FetchBlock()
		{
			if (_enumerator == null)
			{
				try
				{
					// Started on first use rather than in the constructor, so nothing is read
					// until the pipeline asks for a block.
					_enumerator = _mappingDatabase.ReadAllWithLength(_sourceFile.Id, _sourceFile.Size).GetEnumerator();
				}
				catch
				{
					Tracer.Error("Failed to start enumerating mapping blocks", _sourceFile, this, nameof(FetchBlock));
					throw;
				}
			}

			try
			{
				while (_enumerator.MoveNext())
				{
					var block = _enumerator.Current;
					if (block.IsBlank == false)
					{
						return block;
					}
				}

				return null;
			}
			catch
			{
				Tracer.Error("Failed to continue enumerating mapping blocks", _sourceFile, this, nameof(FetchBlock));
				throw;
			}
		}

		protected override void ProcessBlock(BlockInfo block)
		{
		}

		protected override void CloseSelf(Deadline deadline)
		{
			// The enumerator may never have been created if no block was fetched.
			_enumerator?.Dispose();
			_enumerator = null;
			base.CloseSelf(deadline);
		}
	}
}
