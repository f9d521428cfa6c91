using Lannoto.Contracts.Interfaces;
using Lannoto.Providers.Controllers.Common.Contracts;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Holds the provider factory and ecHash given at construction.
    /// </summary>
    public class EntityHistoryManagerFactory : IEntityHistoryManagerFactory
    {
        private readonly IProviderFactory providerFactory;
        private readonly string ecHash;

        public EntityHistoryManagerFactory(IProviderFactory providerFactory, string ecHash)
        {
            this.providerFactory = providerFactory;
            this.ecHash = ecHash;
        }
    }
}
