/*
 * Block mapping lookups per disk: find the block covering a source offset, list mapped blocks,
 * total transfer size, and realign change ranges against a source file and current size.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces.Repository
{
	using System.Collections.Generic;

	using Lannoto.Common.DataTransfer.Core;
	using Lannoto.Store.Contracts;

	public interface IMappingOperations
	{
		BlockInfo BackupVersionRecallBlock(SourceFile sourceFile, long originalOffset);
		BlockInfo FindBlockCoveringOffset(string diskId, long offsetInSource);
		IEnumerable<BlockInfo> GetMappedBlocks(string diskId);
		SortedDictionary<long, long> GetRealignedChangeBoundaries(SortedDictionary<long, long> changeRanges, SourceFile sourceFile, long currentTotalSize);
		long GetTotalTransferSize(string diskId);
		SourceFile GetSourceFileForDisk(string diskId);
	}
}
