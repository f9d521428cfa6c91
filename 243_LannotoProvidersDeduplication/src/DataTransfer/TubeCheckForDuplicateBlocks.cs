using Lannoto.Common.DataTransfer.Core;
namespace Lannoto.Providers.Deduplication.DataTransfer
{
  using Lannoto.Contracts.Deduplication;
  using Lannoto.Providers.Deduplication.Stores.Contexts;

  /// <summary>
  /// A tube that looks up a block in the hash tree and accoridngly marks the block at the appropriately if a duplicate block is found.
  /// </summary>
  internal class TubeCheckForDuplicateBlocks : TubeConnector
  {
    /// <summary>
    /// Session state that holds the hash trees used for lookups.
    /// </summary>
    private readonly SessionBackupContext backupContext;

    /// <summary>
    /// Initializes a new instance of the <see cref="TubeCheckForDuplicateBlocks"/> class.
    /// </summary>
    /// <param name="innerTube">The tube from which to fetch blocks.</param>
    /// <param name="backupContext">The context containing the session data.</param>
    public TubeCheckForDuplicateBlocks(Tube innerTube, SessionBackupContext backupContext)
      : base(innerTube)
    {
      this.backupContext = backupContext;
    }

    /// <summary>
    /// Looks up the hash of the <paramref name="block"/> for duplicates and marks the block properly if a duplicate is found.
    /// </summary>
    /// <param name="block">The block to lookup.</param>
    protected override void ProcessBlock(BlockInfo block)
    {
      if (block != null)
      {
        // lookup the block on the trees.
        this.backupContext.LookupBlock(block);
      }
    }
  }
}
