/*
 * Converts backup configuration between the agent-side BackupSettings model and the API brief
 * types, in both directions. ToLocationBrief and ToSafeBackupSettingsBrief read from
 * BackupSettings and leave every password out, and they report the encryption key only as a
 * set/not-set flag. ToBackupSettings goes the other way, from the unsafe brief, and does carry
 * passwords and the key. Location types are translated through the two
 * LocationMapper.ToLocationType overloads, which are chosen by the argument's enum type. A null
 * input gives null in every method, and nested objects such as BackupLocationDetails and
 * AosSettings are dereferenced directly, so they must be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class BackupSettingsMapper
    {
        /// <summary>
        /// Builds only the location part, without the Configured flag that
        /// ToSafeBackupSettingsBrief sets.
        /// </summary>
        public static LocationBrief ToLocationBrief(this BackupSettings backupSettings)
        {
            if (backupSettings == null)
            {
                return null;
            }

            // An Unknown location type reports an empty Path whatever the stored path holds; the
            // other fields are copied as they are.
            var locationBrief = new LocationBrief()
            {
                LocationType = LocationMapper.ToLocationType(backupSettings.BackupLocationDetails.LocationType),
                Path = backupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Unknown
                    ? string.Empty
                    : backupSettings.BackupLocationDetails.Path,
                Directory = backupSettings.BackupLocationDetails.Directory,
                VolumeId = backupSettings.BackupLocationDetails.VolumeId
            };

            // Only a network share carries credentials, and only domain and username are copied;
            // NetworkCredentials is not read for other location types.
            if (backupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.NetworkShare)
            {
                locationBrief.Domain = backupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                locationBrief.Username = backupSettings.BackupLocationDetails.NetworkCredentials.Username;
            }

            return locationBrief;
        }

        /// <summary>
        /// Produces the read-only view of the whole configuration (location, schedule, retention,
        /// encryption and offsite options) with no password and no key value.
        /// </summary>
        public static BackupSettingsSafeBrief ToSafeBackupSettingsBrief(this BackupSettings backupSettings)
        {
            if (backupSettings == null)
            {
                return null;
            }

            // Same location mapping as ToLocationBrief, plus Configured set to true for any
            // non-null settings.
            var location = new LocationBrief
            {
                VolumeId = backupSettings.BackupLocationDetails.VolumeId,
                Directory = backupSettings.BackupLocationDetails.Directory,
                LocationType = LocationMapper.ToLocationType(backupSettings.BackupLocationDetails.LocationType),
                Path = backupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.Unknown ? string.Empty : backupSettings.BackupLocationDetails.Path,
                Configured = true
            };

            if (backupSettings.BackupLocationDetails.LocationType == WindowsAgent.Contracts.Data.LocationType.NetworkShare)
            {
                location.Domain = backupSettings.BackupLocationDetails.NetworkCredentials.Domain;
                location.Username = backupSettings.BackupLocationDetails.NetworkCredentials.Username;
            }

            // The stored schedule is a list of strings; each is parsed as a TimeSpan and the
            // result is sorted, so ["14:00", "02:30"] becomes [02:30, 14:00]. If any entry fails
            // to parse, or the list itself is null, the exception is swallowed and AutoBackupTimes
            // ends up null rather than a partial list.
            List<TimeSpan> cleanDateTimes = null;
            try
            {
                cleanDateTimes = backupSettings.AutoBackupTimes.Select(s => TimeSpan.Parse(s)).OrderBy(s => s).ToList();
            }
            catch(Exception)
            { }

            // The offsite server view copies address, both ports and username, but not the
            // password.
            var offsiteServerSettingsBrief = new OffsiteServerSettingsBrief
            {
                ControlPort = backupSettings.AosSettings.AosLocationDetails.ControlPort,
                ServerAddress = backupSettings.AosSettings.AosLocationDetails.ServerAddress,
                TransmitPort = backupSettings.AosSettings.AosLocationDetails.TransmitPort,
                Username = backupSettings.AosSettings.AosLocationDetails.Username
            };

            // EncryptionKeySet is true only when the stored key contains a non-whitespace
            // character; the key itself is not returned.
            return new BackupSettingsSafeBrief
            {
                Location = location,
                EncryptionKeySet = !String.IsNullOrWhiteSpace(backupSettings.EncryptionKey),
                AutoBackups = backupSettings.AutoBackups,
                AutoBackupTimes = cleanDateTimes,
                RetentionDays = backupSettings.RetentionDays,
                RetentionPolicy = backupSettings.RetentionPolicy,
                EncryptPrimaryBackups = backupSettings.EncryptPrimaryBackups,
                OffsiteCopiesEnabled = backupSettings.AosSettings.AosEnabled,
                OffsiteRetentionDays = backupSettings.AosSettings.RetentionDays,
                OffsiteRetentionPolicy = backupSettings.AosSettings.AosRetention,
                OffsiteServerSettings = offsiteServerSettingsBrief
            };
        }

        /// <summary>
        /// Builds stored settings from an API brief that includes secrets; passwords and the
        /// encryption key flow only in this direction.
        /// </summary>
        public static BackupSettings ToBackupSettings(this BackupSettingsUnsafeBrief backupSettingsBrief)
        {
            if (backupSettingsBrief == null)
            {
                return null;
            }

            // BackupLocationDetails = { ... } is a nested object initializer: it sets properties
            // on the object the new BackupSettings already holds instead of creating one, so that
            // object must exist after construction. Times go back to strings through
            // TimeSpan.ToString, so 2 h 30 min becomes "02:30:00", which TimeSpan.Parse reads back
            // in ToSafeBackupSettingsBrief.
            var backupSettings = new BackupSettings
            {
                BackupLocationDetails =
                {
                    VolumeId                = backupSettingsBrief.Location.VolumeId,
                    Directory               = backupSettingsBrief.Location.Directory,
                    Path                    = backupSettingsBrief.Location.Path,
                    LocationType            = LocationMapper.ToLocationType(backupSettingsBrief.Location.LocationType)
                },
                AutoBackups             = backupSettingsBrief.AutoBackups,
                AutoBackupTimes         = backupSettingsBrief.AutoBackupTimes.Select((TimeSpan s) => s.ToString()).ToList(),
                RetentionDays           = backupSettingsBrief.RetentionDays,
                RetentionPolicy         = backupSettingsBrief.RetentionPolicy
            };

            // The key is copied only when something uses it, either offsite copies or encrypted
            // primary backups; otherwise EncryptionKey keeps whatever value BackupSettings starts
            // with.
            if (backupSettingsBrief.OffsiteCopiesEnabled ||
                backupSettingsBrief.EncryptPrimaryBackups)
            {
                backupSettings.EncryptionKey = backupSettingsBrief.EncryptionKey;
            }

            backupSettings.EncryptPrimaryBackups = backupSettingsBrief.EncryptPrimaryBackups;

            // Offsite server details, including the password, are copied even when offsite copies
            // are disabled.
            var offsiteServerLocationDetails = new OffsiteServerLocationDetails
            {
                ControlPort = backupSettingsBrief.OffsiteServerSettings.ControlPort,
                ServerAddress = backupSettingsBrief.OffsiteServerSettings.ServerAddress,
                TransmitPort = backupSettingsBrief.OffsiteServerSettings.TransmitPort,
                Username = backupSettingsBrief.OffsiteServerSettings.Username,
                Password = backupSettingsBrief.OffsiteServerSettings.Password
            };

            var offsiteSettings = new AosSettings
            {
                AosEnabled = backupSettingsBrief.OffsiteCopiesEnabled,
                AosRetention = backupSettingsBrief.OffsiteRetentionPolicy,
                RetentionDays = backupSettingsBrief.OffsiteRetentionDays,
                AosLocationDetails = offsiteServerLocationDetails
            };

            backupSettings.AosSettings = offsiteSettings;

            // For a network location the credentials are written into the NetworkCredentials
            // object already present on BackupLocationDetails, so it must not be null; other types
            // leave it as constructed.
            if (backupSettingsBrief.Location.LocationType == Contracts.Data.Api.LocationType.Network)
            {
                var netCredentials = backupSettings.BackupLocationDetails.NetworkCredentials;
                netCredentials.Domain = backupSettingsBrief.Location.Domain;
                netCredentials.Username = backupSettingsBrief.Location.Username;
                netCredentials.Password = backupSettingsBrief.Location.Password;
            }

            return backupSettings;
        }
    }
}
