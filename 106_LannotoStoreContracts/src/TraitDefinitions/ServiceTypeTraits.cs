/*
 * Service kinds recorded in IServiceTraits.ServiceType; DedupService is zero.
 */
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
    public enum ServiceTypeTraits
    {
        DedupService,
        CleanupService,
        LockingService,
        OperationService
    }
}
