/*
 * Reads the number of user accounts from the offsite server configuration for the OBS payload.
 * Each call opens a unit of work and disposes it once the count is returned.
 */
using Lannoto.Contracts.OffsiteServer.Interfaces.Config;
using System;

namespace Lannoto.Providers.Metrics.Providers
{
    /// <summary>
    /// Responsible for retrieving details about account-related metrics for OBS.
    /// </summary>
    internal sealed class ObsAccountMetricsProvider
    {
        private readonly IConfigProvider _configProvider;

        public ObsAccountMetricsProvider(IConfigProvider configProvider) 
        {
            _configProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
        }

        public int GetConfiguredAccountCount() 
        {
            using (var uow = _configProvider.GetConfigUow(true))
            {
                return uow.UserAccounts.GetAccountCount();
            }
        }
    }
}
