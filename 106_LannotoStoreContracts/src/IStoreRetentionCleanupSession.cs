/*
 * Declares one retention cleanup pass driven by a location operation descriptor; the optional
 * rdfId defaults to 0.
 */
using System.Threading;

namespace Lannoto.Store.Contracts
{
    public interface IStoreRetentionCleanupSession
    {
        void PerformRetentionCleanup(LocationOperationDescriptor retentionDescriptor,
                                     CancellationToken cancellationToken,
                                     int rdfId = 0);
    }
}
