namespace Lannoto.Store.Services.Contracts.Factories
{
    using System;

    /// <summary>
    /// Interface for a generator of <see cref="IDeduplicationService"/> instances
    /// </summary>
    public interface IDeduplicationServiceFactory
    {
        /// <summary>
        /// Get an IDeduplicationService.
        /// Make sure to release the service afterwards
        /// in order to allow the server to clean up dormant services.
        /// </summary>
        IDeduplicationService GetDeduplicationService(Guid storeId);

        /// <summary>
        /// Release a store service for the specified store.
        /// This way the server can clean up no longer necessary services.
        /// </summary>
        void Release(IDeduplicationService deduplicationService);
    }
}
