/*
 * Outcomes of unlinking a block, with Unknown as the last member.
 */
namespace Lannoto.Store.Foundation.Contracts
{
    public enum UnlinkBlockResult
    {
        BlockNotFound,
        BlockDeleted,
        Unlinked,
        RemoveFromMapping,
        Unknown
    }
}
