using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
	using Lannoto.Contracts.Deduplication;
	using Lannoto.Providers.Deduplication.Stores.Contexts;

	/// <inheritdoc />
	/// <summary>
	/// Every payload that gets saved will be checked against the blacklist so that
	/// blacklisted blocks can be healed.
	/// </summary>
	internal class TubeHealBlock : TubeConnector
	{
		private readonly SessionBackupContext sessionBackupContext;
		public TubeHealBlock(Tube innerTube, SessionBackupContext sessionBackupContext)
			: base(innerTube)
		{
			this.sessionBackupContext = sessionBackupContext;
		}

		protected override void ProcessBlock(BlockInfo block)
		{
			// Healing only makes sense once the payload is actually saved, because a block that
			// was not stored cannot replace a blacklisted copy.
			if (block == null || block.IsBlank || block.SharedBlock.IsPayloadSaved == false)
			{
				return;
			}

			this.sessionBackupContext.HealBlacklistBlocks(block, null);
		}
	}
}
