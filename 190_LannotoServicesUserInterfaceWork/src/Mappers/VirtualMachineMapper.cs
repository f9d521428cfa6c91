/*
 * Converts between the user-interface worker's brief DTOs and the shared virtual-machine,
 * backup-settings and restore contracts, mostly by copying fields one to one and casting numeric
 * codes to enums. The heavy part is the restore path: MapForRestore (the overload taking
 * VirtualMachineRestoreDetails) and MapVersionsForRestore sort a machine's backup versions,
 * optionally filter them, and turn each one into a BackupVersionBrief with timestamps, a
 * plain-text Id, an HTML label and icon classes for a single backup location.
 * HandleBackupVersionLabelDate is the one conversion applied to version dates for display and
 * sorting. ComputePreviousTimestamp and ComputePreviousEcHash find a version's neighbour in
 * per-machine lists that the caller supplies. The class has no fields, so its methods share no
 * state and need no call order.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Utilities = Lannoto.Services.UserInterface.Worker.Helpers.Utilities;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class VirtualMachineMapper
    {
        /// <summary>
        /// Builds a minimal VirtualMachine from a brief. VirtualMachineType arrives as text and
        /// Enum.Parse runs with ignoreCase true, so a member name in any letter case is accepted. A
        /// null string throws ArgumentNullException and an unknown name throws ArgumentException,
        /// which fails the whole call. A numeric string parses to that number even when no member
        /// has it.
        /// </summary>
        public static VirtualMachine GetVirtualMachineStub(VirtualMachineBrief virtualMachineBrief)
        {
            var stub =  new VirtualMachine
            {
                ID = virtualMachineBrief.VirtualMachineId,
                VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
                HostId = virtualMachineBrief.HostId,
                VirtualMachineName = virtualMachineBrief.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), virtualMachineBrief.VirtualMachineType, true)
            };

            return stub;
        }

        /// <summary>
        /// Same conversion as GetVirtualMachineStub, but it produces a VirtualMachineDei, whose
        /// VirtualMachineId takes the brief's id instead of ID. It has the same case-insensitive
        /// Enum.Parse and the same exceptions for null or unknown type text.
        /// </summary>
        public static VirtualMachineDei GetStub(VirtualMachineBrief virtualMachineBrief)
        {
            var stub = new VirtualMachineDei
            {
                VirtualMachineId = virtualMachineBrief.VirtualMachineId,
                VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
                HostId = virtualMachineBrief.HostId,
                VirtualMachineName = virtualMachineBrief.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), virtualMachineBrief.VirtualMachineType, true)
            };

            return stub;
        }

        /// <summary>
        /// The summary brief carries the type as a number, so a plain cast is used here instead of
        /// parsing. A cast never checks that the value names a defined member, so unknown codes
        /// pass through unchanged.
        /// </summary>
        public static VirtualMachineDei GetStub(SummaryVirtualMachineBrief summaryVirtualMachine)
        {
            var stub = new VirtualMachineDei
            {
                VirtualMachineId = summaryVirtualMachine.VirtualMachineId,
                VirtualMachineSystemId = summaryVirtualMachine.VirtualMachineSystemId,
                HostId = summaryVirtualMachine.HostId,
                VirtualMachineName = summaryVirtualMachine.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)summaryVirtualMachine.VirtualMachineType
            };

            return stub;
        }

        /// <summary>
        /// Copies backup settings field by field. Every enum field is set by an unchecked cast from
        /// the brief's numeric code. LastAttemptedTemplateAssignmentDate becomes null when the text
        /// is null or empty. Otherwise DateTime.Parse reads it with the current culture and throws
        /// FormatException on text it cannot read.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapBackupSettings(BackupSettingsBrief backupSettingsOverview)
        {
            var backupSettings = new VirtualMachineBackupSettingsDei
            {
                ReverseDeltaResetCount = backupSettingsOverview.ReverseDeltaResetCount,
                UseCompression = backupSettingsOverview.UseCompression,
                UseEncryption = backupSettingsOverview.UseEncryption,
                BackupIsos = backupSettingsOverview.BackupIsos,
                SkipVss = backupSettingsOverview.SkipVss,
                TruncateLogs = backupSettingsOverview.TruncateLogs,
                VssAgentStatus = (VssAgentStatus)backupSettingsOverview.VssAgentStatus,
                CbtEnabled = backupSettingsOverview.CbtEnabled,
                AutoEnableCbt = backupSettingsOverview.AutoEnableCbt,
                BackupVersionFormat = (BackupVersionFormat)backupSettingsOverview.BackupVersionFormat,
                DedupEnabled = backupSettingsOverview.DedupEnabled,
                CmcConfigurationTemplateStatus = (TemplateAppliedStatus)backupSettingsOverview.CmcConfigurationTemplateStatus,
                CmcConfigurationTemplateVersionGuid = backupSettingsOverview.CmcConfigurationTemplateVersionGuid,
                LastAttemptedTemplateAssignmentDate = !string.IsNullOrEmpty(backupSettingsOverview.LastAttemptedTemplateAssignmentDate) ? DateTime.Parse(backupSettingsOverview.LastAttemptedTemplateAssignmentDate) : (DateTime?)null,
                CdpEnabled = backupSettingsOverview.CdpEnabled,
                CdpFrequency = (CdpMaxFrequency)backupSettingsOverview.CdpFrequency,
                CdpAppConsistency = (CdpAppConsistency)backupSettingsOverview.CdpAppConsistency,
                GfsArchivalPolicy = (GfsArchivalPolicy)backupSettingsOverview.GfsArchivalPolicy,
                GfsArchiveWeekly = backupSettingsOverview.GfsArchiveWeekly,
                GfsArchiveMonthly = backupSettingsOverview.GfsArchiveMonthly,
                GfsArchiveYearly = backupSettingsOverview.GfsArchiveYearly,
            };

            return backupSettings;
        }

        /// <summary>
        /// Builds restore details that carry no versions, taking cluster and host-type data from
        /// the host. HostLabel falls back to HostName when the label is null or empty. The selected
        /// destination starts as the machine's own host, so restoring to the original host is the
        /// default choice.
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(VirtualMachineBase virtualMachine, HostBase host)
        {
            return new VirtualMachineRestoreDetailsBrief
            {
                VirtualMachineDbId = virtualMachine.ID,
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                ClusterId = host.ClusterId,
                HostId = virtualMachine.HostId,
                HostLabel = string.IsNullOrEmpty(host.HostLabel) ? host.HostName : host.HostLabel,
                HostType = (int)host.HostType,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                SelectedDestinationHostId = virtualMachine.HostId
            };
        }

        /// <summary>
        /// The switch has only a default branch, so a DateTime of every Kind (Utc, Local or
        /// Unspecified) goes through ToLocalDateTime. All display and sort dates in this class go
        /// through this one method.
        /// </summary>
        public static DateTime HandleBackupVersionLabelDate(DateTime dateTime)
        {
            switch (dateTime.Kind)
            {
                default:
                    return dateTime.ToLocalDateTime();
            }
        }

        /// <summary>
        /// Keeps the input order one to one and converts NotSupportedReason to its integer code. An
        /// empty list gives an empty list; a null list throws at the foreach.
        /// </summary>
        public static List<VersionRestoreDiskDetailsBrief> MapDiskDetails(List<VersionRestoreDiskDetails> diskDetails)
        {
            var diskDetailsBrief = new List<VersionRestoreDiskDetailsBrief>();
            foreach (var diskDetail in diskDetails)
            {
                diskDetailsBrief.Add(new VersionRestoreDiskDetailsBrief
                {
                    IsParent = diskDetail.IsParent,
                    IsRoot = diskDetail.IsRoot,
                    NotSupportedReason = (int)diskDetail.NotSupportedReason,
                    PlatformFilename = diskDetail.PlatformFilename,
                    BackupFilename = diskDetail.BackupFilename,
                    SourceFilePath = diskDetail.SourceFilepath

                });
            }
            return diskDetailsBrief;
        }

        /// <summary>
        /// Builds a restore view of one machine at one backup location. Each version detail becomes
        /// a BackupVersionBrief. When setPreviousEcHash is true, both dictionaries must be non-null
        /// and contain this machine's VirtualMachineSystemId; otherwise the indexers throw
        /// (NullReferenceException or KeyNotFoundException).
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(VirtualMachineRestoreDetails virtualMachineRestoreDetails, BackupLocationBrief backupLocation, bool getMilestoneOnly, bool oneBackupVersionPerDay, bool setPreviousEcHash, Dictionary<string, List<DateTime>> versions = null, Dictionary<string, Dictionary<DateTime, string>> ecHashByVersion = null)
        {
            // IsLocked always starts false. SelectedDestinationHostId defaults to the source host,
            // as in the other MapForRestore overload.
            var virtualMachineRestoreDetailsBrief = new VirtualMachineRestoreDetailsBrief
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

            // Sorting oldest first matters for the daily filter below: it keeps the first version
            // it meets for each day, so ascending order makes that the earliest version of the
            // day.
            var versionDetails = virtualMachineRestoreDetails.VersionDetails.OrderBy(x => HandleBackupVersionLabelDate(x.Version));

            // The daily filter is keyed on Version.Date, the raw value's calendar date, not the
            // display-converted date used for sorting and labels.
            HashSet<DateTime> oneBackupVersionPerDayFilter = new HashSet<DateTime>();
            foreach (var version in versionDetails)
            {
                if (getMilestoneOnly)
                {
                    // In milestone-only mode, versions whose CdpBackupHistoryType is FullBackup
                    // are skipped, and all other history types are kept.
                    if (version.CdpBackupHistoryType == CdpBackupHistoryType.FullBackup) continue;
                }

                if (oneBackupVersionPerDay)
                {
                    // Example: versions at 08:00 and 14:00 on one day and 09:00 on the next keep
                    // 08:00 and 09:00. The 14:00 version is dropped because its date is already in
                    // the set.
                    if (oneBackupVersionPerDayFilter.Contains(version.Version.Date))
                        continue;

                    oneBackupVersionPerDayFilter.Add(version.Version.Date);
                }

                // Worked cases: a real location uses its IsPrimary flag, with null treated as
                // false. A rotation dummy of type Cloud is not primary. A rotation dummy of any
                // other type stays primary. The same value is computed for every version, because
                // it depends only on the location.
                var isPrimary = true;
                if (!backupLocation.IsRotationDummy)
                {
                    isPrimary = backupLocation.IsPrimary ?? false;
                }
                else if (backupLocation.LocationType == (int)LocationType.Cloud)
                {
                    isPrimary = false;
                }

                // RealmId travels with each version as serialized extra information, which is
                // stored in SerializedBackupVersionExtraInfo.
                var restoreAdditionalInformation = new Vmb.SharedContracts.Data.Jobs.OperationParameters.RestoreAdditionalInformation
                {
                    RealmId = virtualMachineRestoreDetails.RealmId
                };

                // UtcTimeStamp is the Newtonsoft JSON form of the raw DateTime, while TimeStamp
                // and the labels use the display-converted value. Id uses the framework's
                // ToLocalTime instead, and holds plain, unencoded text.
                var virtualMachineRestoreVersion = new BackupVersionBrief
                {
                    IsPrimary = isPrimary,
                    UtcTimeStamp = JsonConvert.SerializeObject(version.Version),
                    TimeStamp = HandleBackupVersionLabelDate(version.Version).ToString("yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture),
                    FileNameFriendlyTimeStamp = Utilities.FormatDateTime(HandleBackupVersionLabelDate(version.Version), string.Empty, false, false, true),
                    Id = string.Format("{0} on {1}", Utilities.FormatDateTime(version.Version.ToLocalTime()), backupLocation.Description),
                    EcHash = virtualMachineRestoreDetails.EcHash,
                    PreviousEcHash = setPreviousEcHash ? ComputePreviousEcHash(version.Version, versions[virtualMachineRestoreDetails.VirtualMachineSystemId], ecHashByVersion[virtualMachineRestoreDetails.VirtualMachineSystemId]) : string.Empty,
                    PreviousTimestamp =  setPreviousEcHash ? ComputePreviousTimestamp(version.Version, versions[virtualMachineRestoreDetails.VirtualMachineSystemId]) : string.Empty,
                    BackupLocation = backupLocation,
                    SourcePath = virtualMachineRestoreDetails.SourcePath,
                    CustomerId = virtualMachineRestoreDetails.CustomerId,
                    TimezoneId = version.TimezoneId,
                    TimezoneOffset = version.TimezoneOffset,
                    VersionFormat = (int)version.VersionFormat,
                    DiskDetails = MapDiskDetails(version.VersionRestoreDiskDetails),
                    ConsistencyType = (int)version.ConsistencyType,
                    CdpBackupHistoryType = (int)version.CdpBackupHistoryType,
                    SerializedBackupVersionExtraInfo = restoreAdditionalInformation.Serialize()
                };

                // Stays empty unless the location names a connected host, so labels without one
                // get only a trailing space.
                string connectedToHostInfo = string.Empty;

                if (backupLocation.ConnectedToHost != null)
                {
                    // The host label is preferred and the host name is the fallback. Id gets the
                    // raw text, and the HTML fragment gets the HtmlEncode'd text, because only the
                    // fragment is rendered as markup.
                    if (!string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) || !string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostName))
                    {
                        virtualMachineRestoreVersion.Id += string.Format(" connected to {0}", string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel);
                        connectedToHostInfo = string.Format(" connected to <i class='fa fa-server'></i> {0}", WebUtility.HtmlEncode(string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel));
                    }
                }

                // In daily mode only the date is shown, because one version stands for the whole
                // day. Otherwise the date and time are shown.
                var formattedTimestamp = oneBackupVersionPerDay
                    ? Utilities.FormatDate(
                        HandleBackupVersionLabelDate(version.Version))
                    : Utilities.FormatDateTime(
                        HandleBackupVersionLabelDate(version.Version));

                virtualMachineRestoreVersion.FormattedTimeStamp = formattedTimestamp;

                // The label is HTML markup. The location description and host name are encoded
                // before they go in; the timestamp from Utilities is inserted as returned.
                StringBuilder labelBuilder = new StringBuilder("<div style='display: inline-block' class='text-dark-gray text-slim text-semibold'>");

                virtualMachineRestoreVersion.BackupIcon = (isPrimary ? "fa fa-download" : "fa fa-cloud-upload");
                labelBuilder.Append("<i class='" + virtualMachineRestoreVersion.BackupIcon + "'></i>");
                labelBuilder.Append(" <span class='text-bold'>" + formattedTimestamp + "</span>");


                string iconClass = string.Empty;

                // Location types without a case leave iconClass empty, which renders as a bare
                // "fa" icon. Cloud and SecondaryCloud share one icon.
                switch ((LocationType)backupLocation.LocationType)
                {
                    case LocationType.Local:
                        iconClass = "fa-hdd-o";
                        break;
                    case LocationType.Network:
                        iconClass = "fa-sitemap";
                        break;
                    case LocationType.Cloud:
                        iconClass = "fa-cloud";
                        break;
                    case LocationType.SecondaryCloud:
                        iconClass = "fa-cloud";
                        break;
                    default:
                        break;
                }

                var locationInfo = " on <i class='fa " + iconClass + "'></i> " + WebUtility.HtmlEncode(backupLocation.Description) + " " + connectedToHostInfo;

                labelBuilder.Append(" <span class='text-sm'>" + locationInfo + "</span> ");

                // The application-consistent badge appears only outside daily mode, since a daily
                // entry doesn't describe a single backup.
                if (!oneBackupVersionPerDay && version.ConsistencyType == BackupHistoryConsistencyType.Application)
                {
                    labelBuilder.Append(" - <i class='fa fa-clone'></i> Application-Consistent");
                }

                labelBuilder.Append("</div>");
                virtualMachineRestoreVersion.LocationIcon = iconClass;
                virtualMachineRestoreVersion.LocationDescription = WebUtility.HtmlEncode(backupLocation.Description) + " " + connectedToHostInfo;
                virtualMachineRestoreVersion.Label = labelBuilder.ToString();
                // Versions are appended oldest first and then re-sorted descending by the
                // UtcTimeStamp string. That string comparison follows the ISO-style JSON date
                // text, not the parsed value.
                virtualMachineRestoreDetailsBrief.Versions.Add(virtualMachineRestoreVersion);
            }

            // ensure descending order
            virtualMachineRestoreDetailsBrief.Versions = virtualMachineRestoreDetailsBrief.Versions.OrderByDescending(o => o.UtcTimeStamp).ToList();

            return virtualMachineRestoreDetailsBrief;
        }

        /// <summary>
        /// Returns the display-formatted timestamp of the version before this one in allVersions,
        /// taking the caller's list order as given without sorting it. IndexOf matches on DateTime
        /// equality, which compares ticks and ignores Kind. A version not in the list gives an
        /// empty string.
        /// </summary>
        private static string ComputePreviousTimestamp(DateTime version, List<DateTime> allVersions)
        {
            var indexOf = allVersions.IndexOf(version);
            // The default previous index is the last element, so the first entry wraps around. For
            // the list [a, b, c], b gives a and a gives c. An empty list always yields -1 from
            // IndexOf, so ElementAt is never reached with an empty list.
            var previousIndex = allVersions.Count() - 1;

            if (indexOf < 0)
            {
                return string.Empty;
            }
            else if (indexOf > 0)
            {
                previousIndex = indexOf - 1;
            }

            return Utilities.FormatDateTime(HandleBackupVersionLabelDate(allVersions.ElementAt(previousIndex)));
        }

        /// <summary>
        /// Uses the same neighbour choice as ComputePreviousTimestamp (not found gives empty, the
        /// first entry wraps to the last), then looks up that neighbour's hash.
        /// </summary>
        private static string ComputePreviousEcHash(DateTime version, List<DateTime> allVersions, Dictionary<DateTime, string> ecHashByVersion)
        {
            var indexOf = allVersions.IndexOf(version);
            var previousIndex = allVersions.Count() - 1;

            if(indexOf < 0)
            {
                return string.Empty;
            }
            else if (indexOf > 0)
            {
                previousIndex = indexOf - 1;
            }

            // A neighbour with no entry in ecHashByVersion gives an empty string instead of
            // throwing.
            if (ecHashByVersion.TryGetValue(allVersions.ElementAt(previousIndex), out var ecHash))
                return ecHash;

            return string.Empty;
        }

        /// <summary>
        /// Mirrors the version loop of the MapForRestore overload above, with the same filters,
        /// isPrimary rules, labels and dictionary requirements, but it returns only the version
        /// list, without the surrounding restore details.
        /// </summary>
        public static List<BackupVersionBrief> MapVersionsForRestore(VirtualMachineRestoreDetails virtualMachineRestoreDetails, BackupLocationBrief backupLocation, bool getMilestoneOnly, bool oneBackupVersionPerDay, bool setPreviousEcHash, Dictionary<string, List<DateTime>> allVersions = null, Dictionary<string, Dictionary<DateTime, string>> ecHashByVersion = null)
        {
            var versions = new List<BackupVersionBrief>();
            var versionDetails = virtualMachineRestoreDetails.VersionDetails.OrderBy(x => HandleBackupVersionLabelDate(x.Version));

            HashSet<DateTime> oneBackupVersionPerDayFilter = new HashSet<DateTime>();
            foreach (var version in versionDetails)
            {
                if (getMilestoneOnly)
                {
                    if (version.CdpBackupHistoryType == Vmb.SharedContracts.Data.Cdp.CdpBackupHistoryType.FullBackup) continue;
                }

                if (oneBackupVersionPerDay)
                {
                    if (oneBackupVersionPerDayFilter.Contains(version.Version.Date))
                        continue;

                    oneBackupVersionPerDayFilter.Add(version.Version.Date);
                }

                var isPrimary = true;
                if (!backupLocation.IsRotationDummy)
                {
                    isPrimary = backupLocation.IsPrimary ?? false;
                }
                else if (backupLocation.LocationType == (int)LocationType.Cloud)
                {
                    isPrimary = false;
                }

                var restoreAdditionalInformation = new Vmb.SharedContracts.Data.Jobs.OperationParameters.RestoreAdditionalInformation
                {
                    RealmId = virtualMachineRestoreDetails.RealmId
                };

                // Unlike the MapForRestore loop, CdpBackupHistoryType is not set on these briefs,
                // so it keeps the DTO's default.
                var virtualMachineRestoreVersion = new BackupVersionBrief
                {
                    IsPrimary = isPrimary,
                    UtcTimeStamp = JsonConvert.SerializeObject(version.Version),
                    TimeStamp = HandleBackupVersionLabelDate(version.Version).ToString("yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture),
                    FileNameFriendlyTimeStamp = Utilities.FormatDateTime(HandleBackupVersionLabelDate(version.Version), string.Empty, false, false, true),
                    Id = string.Format("{0} on {1}", Utilities.FormatDateTime(version.Version.ToLocalTime()), backupLocation.Description),
                    EcHash = virtualMachineRestoreDetails.EcHash,
                    PreviousEcHash = setPreviousEcHash ? ComputePreviousEcHash(version.Version, allVersions[virtualMachineRestoreDetails.VirtualMachineSystemId], ecHashByVersion[virtualMachineRestoreDetails.VirtualMachineSystemId]) : string.Empty,
                    PreviousTimestamp = setPreviousEcHash ? ComputePreviousTimestamp(version.Version, allVersions[virtualMachineRestoreDetails.VirtualMachineSystemId]) : string.Empty,
                    BackupLocation = backupLocation,
                    SourcePath = virtualMachineRestoreDetails.SourcePath,
                    CustomerId = virtualMachineRestoreDetails.CustomerId,
                    TimezoneId = version.TimezoneId,
                    TimezoneOffset = version.TimezoneOffset,
                    VersionFormat = (int)version.VersionFormat,
                    DiskDetails = MapDiskDetails(version.VersionRestoreDiskDetails),
                    ConsistencyType = (int)version.ConsistencyType,
                    SerializedBackupVersionExtraInfo = restoreAdditionalInformation.Serialize()
                };

                string connectedToHostInfo = string.Empty;

                if (backupLocation.ConnectedToHost != null)
                {
                    if (!string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) || !string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostName))
                    {
                        virtualMachineRestoreVersion.Id += string.Format(" connected to {0}", string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel);
                        connectedToHostInfo = string.Format(" connected to <i class='fa fa-server'></i> {0}", WebUtility.HtmlEncode(string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel));
                    }
                }

                var formattedTimestamp = oneBackupVersionPerDay
                    ? Utilities.FormatDate(
                        HandleBackupVersionLabelDate(version.Version))
                    : Utilities.FormatDateTime(
                        HandleBackupVersionLabelDate(version.Version));

                virtualMachineRestoreVersion.FormattedTimeStamp = formattedTimestamp;

                StringBuilder labelBuilder = new StringBuilder("<div style='display: inline-block' class='text-dark-gray text-slim text-semibold'>");

                virtualMachineRestoreVersion.BackupIcon = (isPrimary ? "fa fa-download" : "fa fa-cloud-upload");
                labelBuilder.Append("<i class='" + virtualMachineRestoreVersion.BackupIcon + "'></i>");
                labelBuilder.Append(" <span class='text-bold'>" + formattedTimestamp + "</span>");


                string iconClass = string.Empty;

                switch ((LocationType)backupLocation.LocationType)
                {
                    case LocationType.Local:
                        iconClass = "fa-hdd-o";
                        break;
                    case LocationType.Network:
                        iconClass = "fa-sitemap";
                        break;
                    case LocationType.Cloud:
                        iconClass = "fa-cloud";
                        break;
                    case LocationType.SecondaryCloud:
                        iconClass = "fa-cloud";
                        break;
                    default:
                        break;
                }

                var locationInfo = " on <i class='fa " + iconClass + "'></i> " + WebUtility.HtmlEncode(backupLocation.Description) + " " + connectedToHostInfo;

                labelBuilder.Append(" <span class='text-sm'>" + locationInfo + "</span> ");

                if (!oneBackupVersionPerDay && version.ConsistencyType == BackupHistoryConsistencyType.Application)
                {
                    labelBuilder.Append(" - <i class='fa fa-clone'></i> Application-Consistent");
                }

                labelBuilder.Append("</div>");
                virtualMachineRestoreVersion.LocationIcon = iconClass;
                virtualMachineRestoreVersion.LocationDescription = WebUtility.HtmlEncode(backupLocation.Description) + " " + connectedToHostInfo;
                virtualMachineRestoreVersion.Label = labelBuilder.ToString();
                // The final sort here is by the TimeStamp string ("yyyy-MM-dd HH:mm:ss.fffK"), not
                // by UtcTimeStamp. Its suffix is an offset for Local values, "Z" for Utc and empty
                // for Unspecified.
                versions.Add(virtualMachineRestoreVersion);
            }

            // ensure descending order
            var finalVersions = versions.OrderByDescending(x => x.TimeStamp).ToList();

            return finalVersions;
        }

        /// <summary>
        /// The reverse mapping copies only identity, host and restore-option fields. The brief's
        /// HostLabel becomes HostName, and versions, cluster, status and lock fields are not
        /// carried back.
        /// </summary>
        public static VirtualMachineRestoreDetails Map(VirtualMachineRestoreDetailsBrief virtualMachineRestoreDetailsBrief)
        {
            return new VirtualMachineRestoreDetails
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
        }

        /// <summary>
        /// A null brief returns null, so callers can chain this extension without a check.
        /// VirtualMachineType is set to the enum's zero value, not read from the brief, and
        /// HostName comes from HostDescription.
        /// </summary>
        public static VirtualMachineHostDei ToVirtualMachineHostDei(this VirtualMachineBrief virtualMachine)
        {
            if (virtualMachine == null) return null;

            return new VirtualMachineHostDei
            {
                ClusterId = virtualMachine.ClusterId,
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.VirtualMachineId,
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineType = 0,
                HostType = virtualMachine.HostType,
                HostOperatingSystemType = virtualMachine.HostOperatingSystem,
                HostName = virtualMachine.HostDescription,
                HostLabel = virtualMachine.HostLabel,
            };
        }

        /// <summary>
        /// Null-safe like ToVirtualMachineHostDei. It copies only the host id and identity fields,
        /// and its VirtualMachineType is likewise the zero value.
        /// </summary>
        public static VirtualMachineDei ToVirtualMachineDei(this VirtualMachineBrief virtualMachine)
        {
            if (virtualMachine == null) return null;

            return new VirtualMachineDei
            {
                HostId = virtualMachine.HostId,
                VirtualMachineId = virtualMachine.VirtualMachineId,
                VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                VirtualMachineName = virtualMachine.VirtualMachineName,
                VirtualMachineType = 0,
            };
        }
    }
}
