/*
 * Restore options: a file expansion limit and maximum corrupted blocks, both settable.
 */
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface IRestoreOptions : IOptions
    {
        long ExpandFileLimit { get; set; }
        int MaximumCorruptedBlocks { get; set; }
    }
}
