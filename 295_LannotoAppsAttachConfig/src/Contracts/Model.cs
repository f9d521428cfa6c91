/*
 * Mutable state for the attach-config workflow, which IController receives through AttachModel. It
 * holds the chosen backup locations and config backup versions, the dedup service ids, the hosts
 * to remap and their addresses, and the backup locations that need fixing. It also holds
 * installation choices and credentials. BackupLocationToFix steps through
 * BackupLocationsNeedingFix using BackupLocationToFixIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    public class Model
    {
        public BackupLocation RentevanBackupLocation;
        public BackupLocation AosBackupLocation;
        public DateTime SelectedRENTEVANConfigBackupVersion;
        public DateTime SelectedAOSConfigBackupVersion;

        public string DestDedupServiceId;
        public string SourceDedupServiceId;

        public IList<Host> AllHosts;
        public IList<ReplicationHost> AosHostsToRemap;
        public IList<Host> SourceHostsToRemap;
        public string SourceHostLabel;
        public string SourceHostAddress;
        public string DestHostAddress;

        public IList<ConfigBackupLocation> AllBackupLocations;
        public IList<ConfigBackupLocation> BackupLocationsNeedingFix;
        /// <summary>
        /// This is the position in BackupLocationsNeedingFix that BackupLocationToFix reads. It
        /// must not be negative.
        /// </summary>
        public int BackupLocationToFixIndex;
        public string RestoredConfigTempFolder;
        public string ConnectedToHostBackupLocation;
        public IList<NotificationSetting> AllNotificationSettings;

        public ConfigBackupLocation BackupLocationToFix
        {
            get
            {
                // Once the index reaches the count, the property yields null. For example, with 2
                // locations, index 0 and 1 return entries and index 2 returns null.
                // BackupLocationsNeedingFix must be set before this property is read.
                if (BackupLocationToFixIndex >= BackupLocationsNeedingFix.Count)
                {
                    return null;
                }

                return BackupLocationsNeedingFix[BackupLocationToFixIndex];
            }
        }

        /// <summary>
        /// These setters are internal, so only code inside this assembly can assign them. Code
        /// outside can only read them.
        /// </summary>
        public Dictionary<string, bool> AllInstallations { get; internal set; }
        public string SelectedInstallation { get; internal set; }
        public LocalhostData LocalhostData { get; internal set; }
        public bool NewLocalhostDetected { get; internal set; }

        public bool RENTEVANPresent { get; set; }
        public bool AOSPresent { get; set; }

        public string AttachConfigRestorePassword { get; set; }
        public string MasterEncryptionKey { get; set; }
    }
}
