/*
 * Restore settings: a cap on corrupted blocks, whether to keep data after a failed restore, and
 * whether to generate a new VHD identifier.
 */
using Lannoto.Store.Contracts.OptionSupport;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public interface IRestoreControllerOptions : IOptions
    {
        int MaximumCorruptedBlocks { get; }
        bool KeepDataOnFailedRestore { get; }
        bool GenerateNewVhdIdentifier { get; }
    }
}
