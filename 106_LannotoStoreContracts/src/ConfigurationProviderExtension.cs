/*
 * Turns on a time-limited super-paranoid mode by moving the configuration's
 * SuperParanoidEnabledUntil timestamp forward, never back, and traces each decision. The
 * parameterless overload uses the fixed 36-hour DedupSuperParanoidInterval.
 */
using System;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Contracts
{
    public static class ConfigurationProviderExtension
    {
        public static readonly TimeSpan DedupSuperParanoidInterval = TimeSpan.FromHours(36);

        public static void EnableSuperParanoid(this IConfigurationProvider cfg, TimeSpan duration)
        {
            try
            {
                var requestedEnableUntil = DateTime.UtcNow + duration;
                // The end time is extended only when the new one is more than 15 minutes past the
                // current one. With a current end of 12:00, a request for 12:10 is ignored and a
                // request for 12:20 is applied.
                if (requestedEnableUntil > (cfg.SuperParanoidEnabledUntil + TimeSpan.FromMinutes(15)))
                {
                    Tracer.Info($"Enabling SUPER-PARANOID mode until {requestedEnableUntil.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", cfg);
                    cfg.SuperParanoidEnabledUntil = requestedEnableUntil;
                }
                else
                {
                    Tracer.Info($"SUPER-PARANOID mode is already enabled until {cfg.SuperParanoidEnabledUntil.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", cfg);
                    Tracer.Info($"  Ignoring attempt to set it to {requestedEnableUntil.ToLocalTime():yyyy'-'MM'-'dd'T'HH':'mm':'ssK}", cfg);
                }
            }
            catch (Exception ex)
            {
                // Errors from reading or writing the provider are logged as a warning and not
                // rethrown.
                Tracer.Warn($"Failed to enable SUPER-PARANOID mode", ex, cfg);
            }
        }

        public static void EnableSuperParanoid(this IConfigurationProvider cfg)
        {
            cfg.EnableSuperParanoid(DedupSuperParanoidInterval);
        }
    }
}
