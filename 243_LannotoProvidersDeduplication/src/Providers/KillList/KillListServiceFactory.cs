using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Deduplication.Providers.KillList
{
    /// <summary>
    /// Dedupe Kill List service factory.
    /// </summary>
    public class KillListServiceFactory : IKillListServiceFactory
    {
        /// <summary>
        /// Factory method for dedupe kill list services.
        /// </summary>
        /// <returns>Dedupe Kill List accessor.</returns>
        /// <param name="dedupServiceId">Dedupe service ID.</param>
        /// <param name="addresses">Service addresses.</param>
        /// <param name="port">Service port.</param>
        /// <param name="jobId">Job ID.</param>
        /// <param name="authenticationToken">Authentication token.</param>
        /// <param name="realmId">Realm ID.</param>
        /// <param name="cfg">Configuration provider.</param>
        /// <param name="logProvider">Optional log provider.</param>
        public IKillListService CreateKillListService(string dedupServiceId, string addresses, int port, string jobId,
            string authenticationToken, Guid realmId, IConfigurationProvider cfg, ILogProvider logProvider = null)
        {
            // Configuration wins only when its ID, address and positive port are all set. A partly
            // filled configuration is ignored as a whole, so its values are never mixed with the
            // passed-in ones.
            if (!string.IsNullOrEmpty(cfg.DedupServiceId) && !string.IsNullOrEmpty(cfg.DedupServiceAddress) &&
                    cfg.DedupServicePort > 0)
            {
                // The configuration provider is passed on even though its address values were
                // already taken from it.
                return new KillListServiceClient(cfg.DedupServiceId, cfg.DedupServiceAddress, cfg.DedupServicePort,
                    jobId, authenticationToken, realmId, cfg, logProvider);
            }
            // Reached only when configuration is incomplete. The caller's ID, addresses and port
            // must then be complete.
            if (string.IsNullOrEmpty(dedupServiceId) || string.IsNullOrEmpty(addresses) || port == 0)
            {
                // Callers get an error code, not a message, so they should match on this exact
                // string.
                throw new Exception("ALTERR_KILLLISTSERVICEFACTORY_001");
            }
            // The passed-in addresses string goes to the client unchanged.
            return new KillListServiceClient(dedupServiceId, addresses, port, jobId, authenticationToken, realmId, cfg, logProvider);
        }

        /// <summary>
        /// Release the specified kill list.
        /// </summary>
        /// <param name="killListService">Kill list accessor.</param>
        public void Release(IKillListService killListService)
        {

        }
    }
}
