/*
 * Extends the super-paranoid deadline held in the configuration, either by a given duration or by
 * the default interval from Constants, and logs whether the change was applied. The two-argument
 * overload delegates to the three-argument one.
 */
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.Providers
{
    public static class ConfigurationProviderExtension
    {
        public static void EnableSuperParanoid(this IConfigurationProvider cfg, TimeSpan duration, ILogProvider logger)
        {
            try
            {
                // The deadline is computed from UTC now, and ToLocalTime in the log lines is only
                // for display.
                var until = DateTime.UtcNow + duration;
                // The new deadline is applied only if it is more than 15 minutes past the current
                // one. For example, with a current deadline of 10:00, until 10:10 is ignored and
                // 10:20 is applied, so a shorter request never cuts the existing one.
                if (until > cfg.SuperParanoidEnabledUntil + TimeSpan.FromMinutes(15))
                {
                    logger.Trace(cfg, MethodBase.GetCurrentMethod(), $"Enabling SUPER-PARANOID mode until {until.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");
                    cfg.SuperParanoidEnabledUntil = until;

                }
                else
                {
                    logger.Trace(cfg, MethodBase.GetCurrentMethod(), $"SUPER-PARANOID mode is already enabled until {cfg.SuperParanoidEnabledUntil.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");
                    logger.Trace(cfg, MethodBase.GetCurrentMethod(), $"  Ignoring attempt to set it to {until.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}");
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged as a warning, so callers never see it.
                logger.TraceWarning(cfg, MethodBase.GetCurrentMethod(), "Failed to enable SUPER-PARANOID mode", ex);
            }
        }

        public static void EnableSuperParanoid(this IConfigurationProvider cfg, ILogProvider logger)
        {
            cfg.EnableSuperParanoid(Lannoto.Contracts.Data.DataTransfer.Constants.DedupSuperParanoidInterval, logger);
        }
    }
}
