/*
 * Holds every value the attach-config run gathers, across both the RENTEVAN and the AOS sides. It
 * covers backup locations, chosen backup versions, hosts to remap, installations, notification
 * settings and credentials. Its members are plain fields or properties. The only computed member
 * is BackupLocationToFix, which reads the fix list at the current index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.Contracts
{
    // A single instance of the model is created and passed around to all the controllers,
    // so the values gathered from stage to stage are kept together in one place
    // rather than in a loosely associated bucket of values.
    public class Model
    {
        public BackupLocation RentevanBackupLocation;
        public BackupLocation AosBackupLocation;
        public DateTime SelectedRENTEVANConfigBackupVersion;
        public DateTime SelectedAOSConfigBackupVersion;
        public string DestDedupServiceId;
        public string SourceDedupServiceId;
        public IList<HostBase> AllHosts;
        public IList<ReplicationHost> AosHostsToRemap;
        public IList<HostBase> SourceHostsToRemap;
        public string SourceHostLabel;
        public string SourceHostAddress;
        public string DestHostAddress;
        public IList<ConfigBackupLocation> AllBackupLocations;
        public IList<ConfigBackupLocation> BackupLocationsNeedingFix;
        /// <summary>
        /// Cursor into BackupLocationsNeedingFix. Moving it forward steps BackupLocationToFix
        /// through the list.
        /// </summary>
        public int BackupLocationToFixIndex;
        public string RestoredConfigTempFolder;
        public string ConnectedToHostBackupLocation;
        public IList<NotificationSetting> AllNotificationSettings;
        /// <summary>
        /// Returns null once the index reaches the list count. For example, with 2 locations, index
        /// 1 gives the second one and index 2 gives null. BackupLocationsNeedingFix must be set
        /// before this is read, or reading Count throws.
        /// </summary>
        public ConfigBackupLocation BackupLocationToFix => BackupLocationToFixIndex >= BackupLocationsNeedingFix.Count ? null : BackupLocationsNeedingFix[BackupLocationToFixIndex];

        /// <summary>
        /// Setters are internal, so only code in this assembly can assign this property and the
        /// others marked the same way.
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
