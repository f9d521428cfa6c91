/*
 * Decides whether a CDP backup should run crash-consistent. Milestone backups always keep the VM's
 * application-consistent settings, and Interim backups keep them only after the configured
 * interval since the last application-consistent backup has passed. Otherwise SkipVss is set on
 * the passed settings object, changing it for the caller, and true is returned.
 */
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
    public class BackupVssTypeProvider
    {
        public static bool OverrideSkipVss(VirtualMachineBackupSettings vmSettings, DateTime lastApplicationConsistentTimeUtc, TimeSpan timeBetweenApplicationConsistent, CdpBackupType cdpBackupType)
        {
            if (vmSettings == null)
            {
                throw new ArgumentNullException(nameof(vmSettings));
            }

            if (cdpBackupType == CdpBackupType.Unknown)
            {
                throw new ArgumentException(nameof(cdpBackupType));
            }

            // The time must be marked UTC because it is subtracted from DateTime.UtcNow below.
            if (lastApplicationConsistentTimeUtc.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(nameof(lastApplicationConsistentTimeUtc));
            }

            var thisType = typeof(BackupVssTypeProvider);

            Tracer.Info("Deciding VSS type", thisType, nameof(OverrideSkipVss));

            if (cdpBackupType == CdpBackupType.Milestone)
            {
                // Always use application settings for Milestone
                Tracer.Info("CDP Milestone using Application-Consistent Settings", thisType, nameof(OverrideSkipVss));
                return false;
            }

            // Example: with an interval of 4 h, a last application-consistent time 5 h ago gives 5
            // h > 4 h and returns false. One 3 h ago falls through, sets SkipVss and returns true.
            // Exactly 4 h is not greater, so it also returns true.
            if ((DateTime.UtcNow - lastApplicationConsistentTimeUtc) > timeBetweenApplicationConsistent)
            {
                // If we've passed the interval, use application settings for Interim
                Tracer.Info("Application consistent time exceeded. CDP Interim using Application-Consistent Settings", thisType, nameof(OverrideSkipVss));
                return false;
            }

            var message = "Application consistent time not exceeded. CDP Interim using (Crash-Consistent)";
            Tracer.Info(message, thisType, nameof(OverrideSkipVss));

            // Otherwise override as crash consistent for interim
            vmSettings.SkipVss = true;
            return true;
        }
    }
}
