using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatting;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
    /// <summary>
    /// Kind of service reported in traits.
    /// </summary>
    public enum ServiceTypeTraits
    {
        DedupService,
        CleanupService,
        LockingService,
        OperationService
    }
}
