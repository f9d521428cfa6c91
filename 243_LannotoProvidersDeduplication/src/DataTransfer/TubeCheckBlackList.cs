using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using System.Reflection;
	using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Contracts.Interfaces.Logging;
	using Lannoto.Providers.Deduplication.Stores.Contexts;

	/// <inheritdoc />
	/// <summary>
	/// Check if the block is not blacklisted, if need to resend it a again to the repository will resend
	/// the block to be healed later.
	/// TubeCheckBlackList will resend the block again only once, until it is healed or the blacklist tries
	/// to heal the block.
	/// </summary>
	internal class TubeCheckBlackList : TubeConnector
	{
		private readonly SessionBackupContext sessionBackupContext;

		public TubeCheckBlackList(Tube innerTube, SessionBackupContext sessionBackupContext)
			: base(innerTube)
		{
			this.sessionBackupContext = sessionBackupContext;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			// Only blocks already found and populated in the repository can be blacklisted. New,
			// blank or unchanged blocks pass through untouched.
			if (block == null || block.IsBlank || block.SameAsPreviousVersion || block.SharedBlock.State != BlockDedup.Status.Populated)
			{
				return;
			}

			// The shared block may be referenced by several blocks in parallel. The lock keeps the
			// blacklist check and the state reset together.
			lock (block.SharedBlock)
			{
				var blackListedBlock = this.sessionBackupContext.CheckAndFixBlacklistedBlock(block, this, MethodInfo.GetCurrentMethod());

				if (blackListedBlock != null)
				{
					Logger.Trace(this, MethodBase.GetCurrentMethod(), block, "Treating block again to heal it later");
					block.NeedsTreatment = true;
					// -1 marks no stored location. Together with Status.Null and NewBlock, this
					// makes the block count as new, so it is treated and stored again.
					block.SharedBlock.RawDataFileId = -1;
					block.SharedBlock.RawDataFileOffset = -1L;
					block.SharedBlock.State = BlockDedup.Status.Null;
					block.SharedBlock.DedupTrackingState = BlockShared.DedupTrackingStatus.NewBlock;
					block.SharedBlock.SanityCheckCount = BlockDedup.SanityCheckStatus.Null;
					Logger.Trace(this, MethodBase.GetCurrentMethod(), block, "Block to be treated");
				}
			}
		}
	}
}
