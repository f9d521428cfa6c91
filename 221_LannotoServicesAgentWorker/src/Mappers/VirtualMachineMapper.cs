/*
 * Converts virtual-machine data between the brief models, the Dei models and the backup-data
 * restore models, with no shared state between its static methods. The main path is MapForRestore:
 * it copies the machine's restore fields and then calls MapVersionsForRestore. That method orders
 * the backup versions newest first, filters them, and marks the ones inside an immutable retention
 * window. It can look up the neighbouring hash and timestamp through the two Compute helpers, and
 * it builds plain and HTML labels for each version. Every displayed date goes through
 * HandleBackupVersionLabelDate so ordering and labels use one local-time conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WelleRix.Contracts.Dto.Enums.Common;
using Lannoto.Base.Errors;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Mappers;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.DataTransfer;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;
using BackupHistoryConsistencyType = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistoryConsistencyType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using TemplateAppliedStatus = Lannoto.Vmb.SharedContracts.Data.Config.TemplateAppliedStatus;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Static mapper with both plain methods and extension methods on VirtualMachineBrief; each
    /// method builds a new object and leaves its input unchanged.
    /// </summary>
    public static class VirtualMachineMapper
    {
        #region to dei

        /// <summary>
        /// Builds a minimal VirtualMachine from a brief; the type string is parsed
        /// case-insensitively by Enum.Parse, so "standardvirtualmachine" yields
        /// StandardVirtualMachine, while an unknown name throws ArgumentException and a null string
        /// throws ArgumentNullException.
        /// </summary>
        public static VirtualMachine GetVirtualMachineStub(VirtualMachineBrief virtualMachineBrief) => new VirtualMachine()
        {
            ID = virtualMachineBrief.VirtualMachineId,
            VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
            HostId = virtualMachineBrief.HostId,
            VirtualMachineName = virtualMachineBrief.VirtualMachineName,
            VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), virtualMachineBrief.VirtualMachineType, true)
        };

        /// <summary>
        /// Same field selection and case-insensitive type parsing as GetVirtualMachineStub, but
        /// produces a VirtualMachineDei, with the same exceptions on an unparseable type string.
        /// </summary>
        public static VirtualMachineDei GetStub(VirtualMachineBrief virtualMachineBrief) => new VirtualMachineDei()
        {
            VirtualMachineId = virtualMachineBrief.VirtualMachineId,
            VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
            HostId = virtualMachineBrief.HostId,
            VirtualMachineName = virtualMachineBrief.VirtualMachineName,
            VirtualMachineType = (VirtualMachineType)Enum.Parse(
                typeof(VirtualMachineType),
                virtualMachineBrief.VirtualMachineType, true)
        };

        /// <summary>
        /// Converts the type by numeric value through an int cast, so the two enums must share
        /// numbers; an unmatched value is kept as an undefined enum value without any error.
        /// </summary>
        public static VirtualMachineDei GetStub(SummaryVirtualMachineBrief summaryVirtualMachine) => new VirtualMachineDei()
        {
            VirtualMachineId = summaryVirtualMachine.VirtualMachineId,
            VirtualMachineSystemId = summaryVirtualMachine.VirtualMachineSystemId,
            HostId = summaryVirtualMachine.HostId,
            VirtualMachineName = summaryVirtualMachine.VirtualMachineName,
            VirtualMachineType = (VirtualMachineType)(int)summaryVirtualMachine.VirtualMachineType,
        };

        /// <summary>
        /// Copies backup settings field by field; each enum is converted through an int cast and
        /// relies on matching numeric values in both enum types.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapBackupSettings(BackupSettingsBrief backupSettingsOverview)
        {
            var machineBackupSettings = new VirtualMachineBackupSettingsDei()
            {
                ReverseDeltaResetCount = backupSettingsOverview.ReverseDeltaResetCount,
                UseCompression = backupSettingsOverview.UseCompression,
                UseEncryption = backupSettingsOverview.UseEncryption,
                BackupIsos = backupSettingsOverview.BackupIsos,
                SkipVss = backupSettingsOverview.SkipVss,
                TruncateLogs = backupSettingsOverview.TruncateLogs,
                VssAgentStatus = (Contracts.Data.Config.VssAgentStatus)(int)backupSettingsOverview.VssAgentStatus,
                CbtEnabled = backupSettingsOverview.CbtEnabled,
                AutoEnableCbt = backupSettingsOverview.AutoEnableCbt,
                LastAttemptedTemplateAssignmentDate = string.IsNullOrEmpty(backupSettingsOverview.LastAttemptedTemplateAssignmentDate) ? (DateTime?)null : DateTime.Parse(backupSettingsOverview.LastAttemptedTemplateAssignmentDate),
                BackupVersionFormat = (BackupVersionFormat)(int)backupSettingsOverview.BackupVersionFormat,
                DedupEnabled = backupSettingsOverview.DedupEnabled,
                CmcConfigurationTemplateStatus = (TemplateAppliedStatus)(int)backupSettingsOverview.CmcConfigurationTemplateStatus,
                CmcConfigurationTemplateVersionGuid = backupSettingsOverview.CmcConfigurationTemplateVersionGuid
            };

            // The CDP and GFS archival fields are assigned after construction; the result is the
            // same as setting them in the initializer.
            machineBackupSettings.CdpEnabled = backupSettingsOverview.CdpEnabled;
            machineBackupSettings.CdpFrequency = backupSettingsOverview.CdpFrequency;
            machineBackupSettings.CdpAppConsistency = backupSettingsOverview.CdpAppConsistency;
            machineBackupSettings.GfsArchivalPolicy =
                (GfsArchivalPolicy)(int)backupSettingsOverview.GfsArchivalPolicy;
            machineBackupSettings.GfsArchiveWeekly = backupSettingsOverview.GfsArchiveWeekly;
            machineBackupSettings.GfsArchiveMonthly = backupSettingsOverview.GfsArchiveMonthly;
            machineBackupSettings.GfsArchiveYearly = backupSettingsOverview.GfsArchiveYearly;

            return machineBackupSettings;
        }

        #endregion

        #region to brief

        /// <summary>
        /// HostLabel falls back to HostName when the label is null or empty, and the selected
        /// destination host defaults to the machine's current host.
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(VirtualMachineBase virtualMachine, HostBase host) => new VirtualMachineRestoreDetailsBrief()
        {
            VirtualMachineDbId = virtualMachine.ID,
            VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
            ClusterId = host.ClusterId,
            HostId = virtualMachine.HostId,
            HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
            HostType = (int)host.HostType,
            
            VirtualMachineName = virtualMachine.VirtualMachineName,
            SelectedDestinationHostId = virtualMachine.HostId,
        };

        /// <summary>
        /// Single point of conversion to local time, used for ordering, labels and neighbour
        /// timestamps so they all agree.
        /// </summary>
        public static DateTime HandleBackupVersionLabelDate(DateTime dateTime)
        {
            return dateTime.ToLocalDateTime();
        }

        /// <summary>
        /// Produces one brief per disk in input order, and an empty list for an empty input.
        /// PlatformFilename is passed through RemoveSpanshotIdFromFilename, and a null list or null
        /// filename throws when iterated or dereferenced.
        /// </summary>
        public static List<VersionRestoreDiskDetailsBrief> MapDiskDetails(
            List<VersionRestoreDiskDetails> diskDetails)
        {
            var diskDetailsBriefs = new List<VersionRestoreDiskDetailsBrief>();

            foreach (var diskDetail in diskDetails)
            {
                diskDetailsBriefs.Add(new VersionRestoreDiskDetailsBrief
                {
                    IsParent = diskDetail.IsParent,
                    IsRoot = diskDetail.IsRoot,
                    NotSupportedReason = (int)diskDetail.NotSupportedReason,
                    PlatformFilename = diskDetail.PlatformFilename.RemoveSpanshotIdFromFilename(),
                    BackupFilename = diskDetail.BackupFilename,
                    SourceFilePath = diskDetail.SourceFilepath


                });
            }

            return diskDetailsBriefs;
        }

        /// <summary>
        /// Copies machine-level fields, starts unlocked with the source host as destination, and
        /// appends the versions from MapVersionsForRestore. When setPreviousEcHash is true, both
        /// dictionaries must be non-null and contain the machine's system id, otherwise the lookup
        /// throws.
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(
            VirtualMachineRestoreDetails virtualMachineRestoreDetails,
            BackupLocationBrief backupLocation,
            bool getMilestoneOnly,
            bool oneBackupVersionPerDay,
            bool setPreviousEcHash,
            Dictionary<string, List<DateTime>> allVersions = null,
            Dictionary<string, Dictionary<DateTime, string>> ecHashByVersion = null)
        {
            var virtualMachineRestoreDetailsBrief = new VirtualMachineRestoreDetailsBrief()
            {
                ClusterId = virtualMachineRestoreDetails.ClusterId,
                VirtualMachineSystemId = virtualMachineRestoreDetails.VirtualMachineSystemId,
                HostId = virtualMachineRestoreDetails.HostId,
                HostLabel = virtualMachineRestoreDetails.HostName,
                HostType = (int)virtualMachineRestoreDetails.HostType,
                RepositoryId = virtualMachineRestoreDetails.RepositoryId,
                VirtualMachineName = virtualMachineRestoreDetails.VirtualMachineName,
                EcHash = virtualMachineRestoreDetails.EcHash,
                SourcePath = virtualMachineRestoreDetails.SourcePath,
                RestoreStatus = (int)virtualMachineRestoreDetails.RestoreStatus,
                LatestBackupResult = (int)virtualMachineRestoreDetails.LatestBackupResult,
                AllowRestoreOverwrite = virtualMachineRestoreDetails.AllowRestoreOverwrite,
                VmDisallowRestoreReason = (int)virtualMachineRestoreDetails.VmDisallowRestoreReason,
                SelectedDestinationHostId = virtualMachineRestoreDetails.HostId,
                IsLocked = false
            };

            virtualMachineRestoreDetailsBrief.Versions.AddRange(MapVersionsForRestore(
                virtualMachineRestoreDetails,
                backupLocation,
                getMilestoneOnly,
                oneBackupVersionPerDay,
                setPreviousEcHash,
                allVersions,
                ecHashByVersion));

            return virtualMachineRestoreDetailsBrief;
        }

        /// <summary>
        /// Finds the version by exact DateTime equality and returns an empty string if it is
        /// absent. Otherwise it takes the element just before it, or the last element when it is
        /// first. For example, with [t0, t1, t2], t2 gives t1 and t0 gives t2. The chosen time is
        /// converted to local time and then formatted.
        /// </summary>
        private static string ComputePreviousTimestamp(DateTime version, List<DateTime> allVersions)
        {
            var index = allVersions.IndexOf(version);
            var id = allVersions.Count() - 1;
            if (index < 0)
            {
                return string.Empty;
            }

            if (index > 0)
            {
                id = index - 1;
            }

            return Helpers.Utilities.FormatDateTime(HandleBackupVersionLabelDate(allVersions.ElementAt(id)), string.Empty);
        }
        /// <summary>
        /// Picks the neighbouring element with the same rule as ComputePreviousTimestamp, then
        /// returns that element's stored hash, or an empty string when the version or its hash is
        /// missing.
        /// </summary>
        private static string ComputePreviousEcHash(DateTime version, List<DateTime> allVersions, Dictionary<DateTime, string> ecHashByVersion)
        {
            var index = allVersions.IndexOf(version);
            var id = allVersions.Count() - 1;
            if (index < 0)
            {
                return string.Empty;
            }

            if (index > 0)
            {
                id = index - 1;
            }

            if (ecHashByVersion.TryGetValue(allVersions.ElementAt(id), out var entry))
            {
                return entry;
            }

            return string.Empty;
        }
        /// <summary>
        /// Builds the restorable version list for one machine on one backup location, applying the
        /// milestone and one-per-day filters and returning the result sorted by TimeStamp
        /// descending.
        /// </summary>
        public static List<BackupVersionBrief> MapVersionsForRestore(
            VirtualMachineRestoreDetails virtualMachineRestoreDetails,
            BackupLocationBrief backupLocation,
            bool getMilestoneOnly,
            bool oneBackupVersionPerDay,
            bool setPreviousEcHash, 
            Dictionary<string, List<DateTime>> allVersions = null,
            Dictionary<string, Dictionary<DateTime, string>> ecHashByVersion = null)
        {
            var restoreVersions = new List<BackupVersionBrief>();

            //We sort the versions by timestamp - we are starting from the latest one.
            var orderedVersions = virtualMachineRestoreDetails.VersionDetails
                .OrderByDescending(x => HandleBackupVersionLabelDate(x.Version)).ToList();

            // Holds the dates already emitted; HashSet.Add returns false for a repeated date,
            // which skips every later (older) version of that day. The key is the date part of the
            // raw Version value.
            var daysSeen = new HashSet<DateTime>();
            DateTime? protectedWindowStart = null;
            // The window starts at now minus the retention days, for example 30 days back. It is
            // set only for immutable locations with a retention value; otherwise every version
            // gets IsProtected false.
            if (backupLocation.IsImmutable && backupLocation.ImmutableRetentionDays.HasValue)
            {
                protectedWindowStart = DateTime.UtcNow.AddDays(-backupLocation.ImmutableRetentionDays.Value);
            }

            foreach (var currentVersion in orderedVersions)
            {
                //If getMilestoneOnly returns only "Full" versions.
                if (getMilestoneOnly && currentVersion.CdpBackupHistoryType != CdpBackupHistoryType.Full)
                {
                    continue;
                }

                // If all versions are requested, we will only return the first one of the day
                if (oneBackupVersionPerDay && !daysSeen.Add(currentVersion.Version.Date))
                {
                    continue;
                }

                // Rules for isPrimary: a non-dummy location uses IsPrimary, with null treated as
                // false. A rotation dummy counts as primary unless it is FTP.
                var isPrimary = true;
                if (!backupLocation.IsRotationDummy)
                {
                    isPrimary = backupLocation.IsPrimary.GetValueOrDefault();
                }
                else if (backupLocation.LocationType == LocationType.Ftp)
                {
                    isPrimary = false;
                }
                // Carries the realm id and is serialized into SerializedBackupVersionExtraInfo for
                // each version.
                var restoreVersionAdditionalInfoParams = new RestoreAdditionalInformation
                {
                    RealmId = virtualMachineRestoreDetails.RealmId
                };
                // UtcTimeStamp is the JSON form of the raw Version. TimeStamp is the local time in
                // a fixed invariant format that the final sort uses. Id joins the time from
                // ToLocalTime with the location description. Both previous-hash fields stay empty
                // unless setPreviousEcHash is set.
                var ssh = new BackupVersionBrief
                {
                    IsPrimary = isPrimary,
                    UtcTimeStamp = JsonConvert.SerializeObject(currentVersion.Version),
                    TimeStamp = HandleBackupVersionLabelDate(currentVersion.Version).ToString("yyyy-MM-dd HH:mm:ss.fffK", System.Globalization.CultureInfo.InvariantCulture),
                    IsProtected = protectedWindowStart.HasValue && protectedWindowStart.Value.SafeLessThenOrEqual(currentVersion.OperationTimestamp),
                    FileNameFriendlyTimeStamp = Helpers.Utilities.FormatDateTime(HandleBackupVersionLabelDate(currentVersion.Version), string.Empty, false, false, true),
                    Id = $"{Helpers.Utilities.FormatDateTime(currentVersion.Version.ToLocalTime(), string.Empty)} on {backupLocation.Description}",
                    EcHash = virtualMachineRestoreDetails.EcHash,
                    PreviousEcHash = setPreviousEcHash ?  ComputePreviousEcHash(currentVersion.Version, allVersions[virtualMachineRestoreDetails.VirtualMachineSystemId], ecHashByVersion[virtualMachineRestoreDetails.VirtualMachineSystemId]): string.Empty,
                    PreviousTimestamp = setPreviousEcHash ? ComputePreviousTimestamp(currentVersion.Version, allVersions[virtualMachineRestoreDetails.VirtualMachineSystemId]) : string.Empty,
                    BackupLocation = backupLocation,
                    SourcePath = virtualMachineRestoreDetails.SourcePath,
                    CustomerId = virtualMachineRestoreDetails.CustomerId,
                    TimezoneId = currentVersion.TimezoneId,
                    TimezoneOffset = currentVersion.TimezoneOffset,
                    VersionFormat = (int)currentVersion.VersionFormat,
                    DiskDetails = MapDiskDetails(currentVersion.VersionRestoreDiskDetails),
                    ConsistencyType = (int)currentVersion.ConsistencyType,
                    CdpBackupHistoryType = (int)currentVersion.CdpBackupHistoryType,
                    SerializedBackupVersionExtraInfo = restoreVersionAdditionalInfoParams.Serialize(),
                };

                // Stays empty unless the location is connected to a host that has a label or a
                // name.
                string connectedHostString = String.Empty;


                if (backupLocation.ConnectedToHost != null)
                {
                    if (!String.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ||
                        !String.IsNullOrEmpty(backupLocation.ConnectedToHost.HostName))
                    {
                        // The label is preferred over the name. Id gets plain text, while
                        // connectedHostString gets an icon and an HTML-encoded host name for use
                        // inside markup.
                        ssh.Id += $" connected to {(String.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel)}";
                        connectedHostString = $" connected to <i class='fa fa-server'></i> {System.Net.WebUtility.HtmlEncode(String.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel)}";
                    }
                }

                // Computed once and reused for FormattedTimeStamp and for the bold span in the
                // HTML label.
                var formattedTimestamp = Helpers.Utilities.FormatDateTime(
                    HandleBackupVersionLabelDate(currentVersion.Version), string.Empty);

                ssh.FormattedTimeStamp = formattedTimestamp;

                // Appends in this order: wrapper div, direction icon, timestamp, location,
                // optional consistency note, closing div.
                StringBuilder backupLabelHtmlBuilder = new StringBuilder("<div style='display: inline-block' class='text-dark-gray text-slim text-semibold'>");

                // The icon follows isPrimary and is stored on the version as well as rendered in
                // the label.
                ssh.BackupIcon = isPrimary ? "fa fa-download" : "fa fa-cloud-upload";
                backupLabelHtmlBuilder.Append(
                    $"<i class='{ssh.BackupIcon}'></i>");

                backupLabelHtmlBuilder.Append($" <span class='text-bold'>{formattedTimestamp}</span>");

                var locationIcon = String.Empty;

                // Location types not listed here leave locationIcon empty, which renders the class
                // as just "fa ".
                switch (backupLocation.LocationType)
                {
                    case LocationType.Local:

                        locationIcon = "fa-hdd-o";
                        break;
                    case LocationType.Network:

                        locationIcon = "fa-sitemap";
                        break;
                    case LocationType.Ftp:
                        locationIcon = "fa-cloud";
                        break;
                    case LocationType.Server:
                        locationIcon = "fa-cloud";
                        break;
                }

                // The description is HTML-encoded here, while connectedHostString is already
                // encoded when built, so it is appended as is.
                var locationDescription =
                    $" on <i class='fa {locationIcon}'></i> {System.Net.WebUtility.HtmlEncode(backupLocation.Description)} {connectedHostString}";

                backupLabelHtmlBuilder.Append($" <span class='text-sm'>{locationDescription}</span> ");

                //We should not display Application/Crash consistency for oneVersionPerDay BVs.
                // If this is used from the Restore wizard the label will show on the second step - supported methods.
                if (!oneBackupVersionPerDay && currentVersion.ConsistencyType == BackupHistoryConsistencyType.ApplicationConsistent)
                {
                    backupLabelHtmlBuilder.Append(" - <i class='fa fa-clone'></i> Application-Consistent");
                }

                backupLabelHtmlBuilder.Append("</div>");

                ssh.LocationIcon = locationIcon;
                // Same location text as in the label but without the location icon.
                ssh.LocationDescription = $"{ System.Net.WebUtility.HtmlEncode(backupLocation.Description)} { connectedHostString}";
                ssh.Label = backupLabelHtmlBuilder.ToString();

                restoreVersions.Add(ssh);
            }

            // A descending string sort on the year-first, fixed-width TimeStamp format follows
            // chronological order when the offset suffixes match.
            return restoreVersions.OrderByDescending(x => x.TimeStamp).ToList();
        }

        #endregion

        #region to backup data

        /// <summary>
        /// Reverse mapping of a subset of fields: HostLabel goes back into HostName and HostType is
        /// cast from int. Cluster, status, restore reasons and versions are not carried over.
        /// </summary>
        public static VirtualMachineRestoreDetails Map(VirtualMachineRestoreDetailsBrief virtualMachineRestoreDetailsBrief) => new VirtualMachineRestoreDetails()
        {
            VirtualMachineSystemId = virtualMachineRestoreDetailsBrief.VirtualMachineSystemId,
            HostId = virtualMachineRestoreDetailsBrief.HostId,
            HostName = virtualMachineRestoreDetailsBrief.HostLabel,
            HostType = (HostType)virtualMachineRestoreDetailsBrief.HostType,
            RepositoryId = virtualMachineRestoreDetailsBrief.RepositoryId,
            VirtualMachineName = virtualMachineRestoreDetailsBrief.VirtualMachineName,
            EcHash = virtualMachineRestoreDetailsBrief.EcHash,
            SourcePath = virtualMachineRestoreDetailsBrief.SourcePath,
            AllowRestoreOverwrite = virtualMachineRestoreDetailsBrief.AllowRestoreOverwrite
        };

        #endregion

        /// <summary>
        /// Extension that returns null for a null brief. VirtualMachineType is always set to
        /// StandardVirtualMachine whatever the source, and HostName is taken from HostDescription.
        /// </summary>
        public static VirtualMachineHostDei ToVirtualMachineHostDei(this VirtualMachineBrief virtualMachine)
        {
            if (virtualMachine == null) { return null; }

            return new VirtualMachineHostDei
            {
                ClusterId = virtualMachine.ClusterId,
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.VirtualMachineId,
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineType = VirtualMachineType.StandardVirtualMachine,
                HostType = virtualMachine.HostType,
                HostOperatingSystemType = virtualMachine.HostOperatingSystem,
                HostName = virtualMachine.HostDescription,
                HostLabel = virtualMachine.HostLabel
            };
        }

        /// <summary>
        /// Like ToVirtualMachineHostDei but without host details: returns null for null input and
        /// fixes the type to StandardVirtualMachine.
        /// </summary>
        public static VirtualMachineDei ToVirtualMachineDei(this VirtualMachineBrief virtualMachine)
        {
            if (virtualMachine == null) { return null; }

            return new VirtualMachineDei
            {
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.VirtualMachineId,
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineType = VirtualMachineType.StandardVirtualMachine
            };
        }
    }
}
