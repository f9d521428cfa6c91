/*
 * Reads global key/value settings from the config cache, matching keys case-insensitively with the
 * invariant culture. Besides mapping records to Global objects, it parses values as 0/1 flags or
 * timestamps. Malformed values become exceptions whose message is an ALTERR_CONFIGREPOS code
 * followed by the record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers.Global;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Providers.Config.Cache.Repositories
{
    public class GlobalsRead : IGlobalsRead
    {
        private readonly IConfigCacheDatabase configCacheDatabase;

        public GlobalsRead(IConfigCacheDatabase configCacheDatabase)
        {
            if (configCacheDatabase == null) throw new ArgumentNullException(nameof(configCacheDatabase));
            this.configCacheDatabase = configCacheDatabase;
        }

        public List<Global> Get()
        {
            return configCacheDatabase.Globals
                .Select(s => GlobalMapper.ToGlobal(s)).ToList();
        }

        public Global Get(string name)
        {
            return
                GlobalMapper.ToGlobal(
                    configCacheDatabase.Globals.FirstOrDefault(
                        f => f.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }

        public bool GetState(string name)
        {
            var map =
                configCacheDatabase.Globals.FirstOrDefault(
                    f => f.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            // A missing key gives false rather than an error.
            if (map != null)
            {
                // Accepts exactly "0" or "1" by ordinal comparison, so "true" or " 1" throw. For
                // "1", Convert.ToInt16 yields 1 and ToBoolean turns that into true.
                if (!map.Value.Equals("0") && !map.Value.Equals("1"))
                    throw new Exception("ALTERR_CONFIGREPOS_039|^|" + map);
                return Convert.ToBoolean(Convert.ToInt16(map.Value));
            }
            return false;
        }

        public DateTime? GetDate(string name)
        {
            var g = configCacheDatabase.Globals.FirstOrDefault(
                f => f.Key.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            // A missing key returns null. A present value must match the format exactly, including
            // hyphens between hours, minutes and seconds. Any parse failure, including a null
            // value, is replaced by a generic Exception, and the original exception is dropped.
            try
            {
                if (g != null)
                    return DateTime.ParseExact(g.Value, "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
                return null;
            }
            catch
            {
                throw new Exception("ALTERR_CONFIGREPOS_092|^|" + g);
            }
        }
    }
}
