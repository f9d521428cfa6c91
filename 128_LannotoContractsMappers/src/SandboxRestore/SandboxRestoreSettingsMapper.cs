/*
 * Converts sandbox restore settings between the Config model and the ConfigCache model through two
 * ToSandboxRestoreSetting extension methods, one for each direction. Most fields copy across by
 * matching name. The exceptions are the backup schedule, which the cache side keeps only as a key
 * and the config side takes as a separate argument, and the port list, which the cache side stores
 * as one pipe-delimited string. Credentials go through ToCredential in both directions,
 * AutoDelayDays pairs with AutoDeleteDays, and the private key password fields with and without
 * Sso in the name pair with each other.
 */
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Mappers.Credential;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.SandboxRestore
{
    public static class SandboxRestoreSettingsMapper
    {
        /// <summary>
        /// Builds the cache form from a config setting. The input itself must not be null, but its
        /// schedule, credentials and ports may each be null, since every one of them is guarded
        /// before use.
        /// </summary>
        public static Data.ConfigCache.SandboxRestoreSetting ToSandboxRestoreSetting(
            this Data.Config.SandboxRestoreSetting sandboxRestoreSetting)
        {
            var sandboxRestoreSettingNew = new Data.ConfigCache.SandboxRestoreSetting
            {
                SandboxRestoreSettingId = sandboxRestoreSetting.ID,
                SandboxRestoreType = sandboxRestoreSetting.SandboxRestoreType,
                AutoDeleteDays = sandboxRestoreSetting.AutoDelayDays,
                Comments = sandboxRestoreSetting.Comments,
                RestoreToHostId = sandboxRestoreSetting.RestoreToHostId,
                RestoreToDatastore = sandboxRestoreSetting.RestoreToDatastore
            };
            // Only the schedule's ID is kept, so a missing schedule leaves the foreign key null
            // rather than failing. The reverse method cannot rebuild the schedule from this key
            // and needs it supplied by the caller.
            sandboxRestoreSettingNew.BackupScheduleFk = sandboxRestoreSetting.BackupSchedule?.ID;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostAddress =
                sandboxRestoreSetting.RestoreToUnconfiguredHostAddress;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostAuthToken =
                sandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostCredentials =
                sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials?.ToCredential();
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostName = sandboxRestoreSetting.RestoreToUnconfiguredHostName;
            // Ports are joined with '|', so [443, 902] becomes "443|902". An empty list becomes an
            // empty string, which the reverse method turns into null rather than an empty list.
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostPorts =
                sandboxRestoreSetting.RestoreToUnconfiguredHostPorts != null
                    ? string.Join("|", sandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Select(x => x.ToString()))
                    : null;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoAddress =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoCertificatePath =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostCertificatePrivateKeyPassword =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoUseDefaultCertificate =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoUseDefaultCertificate;
            // RestoreToUnconfiguredHostLabel is copied in both directions.
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostLabel =
                sandboxRestoreSetting.RestoreToUnconfiguredHostLabel;
            sandboxRestoreSettingNew.RestoreToLocation = sandboxRestoreSetting.RestoreToLocation;
            return sandboxRestoreSettingNew;
        }

        /// <summary>
        /// Builds the config form from a cached setting. backupSchedule must be non-null because
        /// Clone is called on it. This method never reads BackupScheduleFk, so the caller alone
        /// decides which schedule is attached.
        /// </summary>
        public static Data.Config.SandboxRestoreSetting ToSandboxRestoreSetting(
            this Data.ConfigCache.SandboxRestoreSetting sandboxRestoreSetting, Vmb.SharedContracts.Data.Config.BackupSchedule backupSchedule)
        {
            var sandboxRestoreSettingNew = new Data.Config.SandboxRestoreSetting();
            sandboxRestoreSettingNew.ID = sandboxRestoreSetting.SandboxRestoreSettingId;
            sandboxRestoreSettingNew.SandboxRestoreType = sandboxRestoreSetting.SandboxRestoreType;
            sandboxRestoreSettingNew.AutoDelayDays = sandboxRestoreSetting.AutoDeleteDays;
            sandboxRestoreSettingNew.Comments = sandboxRestoreSetting.Comments;
            sandboxRestoreSettingNew.RestoreToDatastore = sandboxRestoreSetting.RestoreToDatastore;
            sandboxRestoreSettingNew.RestoreToHostId = sandboxRestoreSetting.RestoreToHostId;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostLabel =
                sandboxRestoreSetting.RestoreToUnconfiguredHostLabel;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostAddress =
                sandboxRestoreSetting.RestoreToUnconfiguredHostAddress;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostAuthToken =
                sandboxRestoreSetting.RestoreToUnconfiguredHostAuthToken;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostCredentials =
                sandboxRestoreSetting.RestoreToUnconfiguredHostCredentials?.ToCredential();
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostName = sandboxRestoreSetting.RestoreToUnconfiguredHostName;
            // Null and empty strings both give null. Otherwise the string is split on '|' and each
            // piece is parsed with int.Parse, so "443|902" gives [443, 902]. Any piece that is not
            // an integer makes int.Parse throw FormatException, including the empty piece left by
            // a trailing delimiter as in "443|".
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostPorts =
                !string.IsNullOrEmpty(sandboxRestoreSetting.RestoreToUnconfiguredHostPorts)
                    ? sandboxRestoreSetting.RestoreToUnconfiguredHostPorts.Split('|').Select(int.Parse).ToList()
                    : null;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoAddress =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoAddress;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoCertificatePath =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoCertificatePath;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword =
                sandboxRestoreSetting.RestoreToUnconfiguredHostCertificatePrivateKeyPassword;
            sandboxRestoreSettingNew.RestoreToUnconfiguredHostSsoUseDefaultCertificate =
                sandboxRestoreSetting.RestoreToUnconfiguredHostSsoUseDefaultCertificate;
            sandboxRestoreSettingNew.RestoreToLocation = sandboxRestoreSetting.RestoreToLocation;
            // The value returned by Clone is stored here, not the backupSchedule argument itself.
            sandboxRestoreSettingNew.BackupSchedule = backupSchedule.Clone();
            return sandboxRestoreSettingNew;
        }
    }
}
