/*
 * Maps store-service details between the config-cache record, which keeps the installation id as a
 * string, and SblStoreServiceDetails, which keeps it as a Guid.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.Dedup
{
    public static class StoreServiceMapper
    {
        public static SblStoreServiceDetails ToStoreServiceDetails(this Lannoto.Contracts.Data.ConfigCache.StoreServiceConfig config)
        {
            if (config == null)
            {
                return null;
            }
            // Guid.Parse throws on a null or non-GUID Id, so the cache record must hold a valid
            // GUID string.
            return new SblStoreServiceDetails(Guid.Parse(config.Id))
            {
                Port = config.Port,
                Address = config.Address,
            };
        }
        
        public static Lannoto.Contracts.Data.ConfigCache.StoreServiceConfig ToStoreServiceConfig(this SblStoreServiceDetails config)
        {
            if (config == null)
            {
                return null;
            }
            // Guid.ToString writes the lowercase hyphenated form, so an Id stored with braces or
            // in uppercase comes back normalized.
            return new Data.ConfigCache.StoreServiceConfig
            {
                Id = config.InstallationId.ToString(),
                Port = config.Port,
                Address = config.Address,
            };
        }
    }
}
