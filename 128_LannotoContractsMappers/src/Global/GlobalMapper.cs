/*
 * Extension methods that copy a Global key-value pair between the Config and ConfigCache contract
 * types, in either direction. Only Key and Value are copied, and a null input gives null.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigCache;

namespace Lannoto.Contracts.Mappers.Global
{
    public static class GlobalMapper
    {
        /// <summary>
        /// Both overloads are named ToGlobal, so the type of the receiver decides the direction of
        /// the copy.
        /// </summary>
        public static Data.ConfigCache.Global ToGlobal(this Data.Config.Global global)
        {
            if (global == null)
            {
                return null;
            }

            return new Data.ConfigCache.Global
            {
                Key = global.Key,
                Value = global.Value
            };
        }

        public static Data.Config.Global ToGlobal(this Data.ConfigCache.Global global)
        {
            if (global == null)
            {
                return null;
            }

            return new Data.Config.Global
            {
                Key = global.Key,
                Value = global.Value
            };
        }
    }
}
