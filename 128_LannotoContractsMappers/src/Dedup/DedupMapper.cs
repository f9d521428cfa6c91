/*
 * Converts dedup service settings both ways between the cached DedupServiceConfig and
 * Data.Config.DedupService by copying Id, Port and Address.
 */
using Lannoto.Contracts.Data.ConfigCache;

namespace Lannoto.Contracts.Mappers.Dedup
{
    public static class DedupMapper
    {
        public static Data.Config.DedupService ToDedupService(
            this DedupServiceConfig config)
        {
            // A null source returns null instead of throwing, since an extension method can be
            // called on a null reference.
            if (config is null)
            {
                return null;
            }

            return new Data.Config.DedupService
                   {
                       Id = config.Id,
                       Port = config.Port,
                       Address = config.Address
                   };
        }

        public static DedupServiceConfig ToDedupServiceConfig(
            this Data.Config.DedupService config)
        {
            if (config is null)
            {
                return null;
            }

            // Only these three values are copied in either direction.
            return new DedupServiceConfig
                   {
                       Id = config.Id,
                       Port = config.Port,
                       Address = config.Address
                   };
        }
    }
}
