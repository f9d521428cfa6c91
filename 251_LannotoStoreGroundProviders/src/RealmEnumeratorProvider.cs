/*
 * Serves realm listings, single-realm details and tracked size by delegating to the root info
 * provider, adding only a check that a looked-up realm belongs to the stated installation.
 */
using System;
using System.Collections.Generic;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts;

namespace Lannoto.Store.Ground.Providers
{
    internal class RealmEnumeratorProvider : IRealmEnumeratorProvider
    {
        private readonly IRootInfoProvider _rootInfoProvider;

        public RealmEnumeratorProvider(IRootInfoProvider rootInfoProvider)
        {
            _rootInfoProvider = rootInfoProvider;
        }

        /// <summary>
        /// A null installationId is passed through unchanged; what it selects is up to the root
        /// info provider.
        /// </summary>
        public IEnumerable<RealmDetails> GetRealmsDetails(Guid? installationId)
        {
            return _rootInfoProvider.ListRealms(installationId);
        }

        public RealmDetails GetRealmDetails(Guid installationId, Guid realmId)
        {
            // Details are fetched by realm ID alone, so the installation is verified afterwards
            // and a mismatch throws rather than returning a realm from another installation.
            var details = _rootInfoProvider.GetRealmDetails(realmId);
            if (details.InstallationId != installationId)
            {
                throw new ArgumentException(
                    $"Installation ID mismatch. Expected: {installationId}, but was: {details.InstallationId}",
                    nameof(installationId));
            }
            return details;
        }

        public long GetTrackedSize(Guid installationId)
        {
            // The second argument is always null from this method.
            return _rootInfoProvider.GetTrackedSize(installationId, null);
        }
    }
}
