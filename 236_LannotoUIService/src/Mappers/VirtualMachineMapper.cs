/*
 * Maps virtual machines, their backup settings and their restore details between UI briefs and
 * domain objects. Stub builders copy only identity fields. The main restore mapping turns each
 * backup timestamp into a version entry with a plain-text `Id` and an HTML label showing date,
 * direction icon, location and any connected host. A reverse mapping turns a restore brief back
 * into `VirtualMachineRestoreDetails`, carrying only part of its fields.
 */
namespace Lannoto.UI.Service.Mappers
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Config.DatabaseMappings;
    using Lannoto.UI.Service.Interface;
    using Lannoto.UI.Service.Interface.Dto;

    public static class VirtualMachineMapper
    {
        /// <summary>
        /// Returns a `VirtualMachine` holding only id, system id, host id, name and type. The type
        /// name is parsed ignoring case, so text that differs from a member name only in letter
        /// case still parses, while unknown names throw.
        /// </summary>
        public static VirtualMachine GetVirtualMachineStub(VirtualMachineBrief virtualMachineBrief)
        {
            return new VirtualMachine
            {
                ID = virtualMachineBrief.VirtualMachineId,
                VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
                HostId = virtualMachineBrief.HostId,
                VirtualMachineName = virtualMachineBrief.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), virtualMachineBrief.VirtualMachineType, true)
            };
        }

        /// <summary>
        /// Same identity-only copy as `GetVirtualMachineStub`, but producing a `VirtualMachineDei`.
        /// </summary>
        public static VirtualMachineDei GetStub(VirtualMachineBrief virtualMachineBrief)
        {
            return new VirtualMachineDei
            {
                VirtualMachineId = virtualMachineBrief.VirtualMachineId,
                VirtualMachineSystemId = virtualMachineBrief.VirtualMachineSystemId,
                HostId = virtualMachineBrief.HostId,
                VirtualMachineName = virtualMachineBrief.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)Enum.Parse(typeof(VirtualMachineType), virtualMachineBrief.VirtualMachineType, true)
            };
        }

        /// <summary>
        /// The summary brief already holds the type as an integer, so it is cast rather than
        /// parsed. The cast does not check that the value names a defined member.
        /// </summary>
        public static VirtualMachineDei GetStub(SummaryVirtualMachineBrief summaryVirtualMachine)
        {
            return new VirtualMachineDei
            {
                VirtualMachineId = summaryVirtualMachine.VirtualMachineId,
                VirtualMachineSystemId = summaryVirtualMachine.VirtualMachineSystemId,
                HostId = summaryVirtualMachine.HostId,
                VirtualMachineName = summaryVirtualMachine.VirtualMachineName,
                VirtualMachineType = (VirtualMachineType)summaryVirtualMachine.VirtualMachineType
            };
        }

        /// <summary>
        /// Field-by-field copy of the backup settings. The integer VSS agent status is cast to the
        /// enum without a range check.
        /// </summary>
        public static VirtualMachineBackupSettingsDei MapBackupSettings(BackupSettingsBrief backupSettingsOverview)
        {
            return new VirtualMachineBackupSettingsDei
            {
                ReverseDeltaResetCount = backupSettingsOverview.ReverseDeltaResetCount,
                UseCompression = backupSettingsOverview.UseCompression,
                UseEncryption = backupSettingsOverview.UseEncryption,
                BackupIsos = backupSettingsOverview.BackupIsos,
                SkipVss = backupSettingsOverview.SkipVss,
                TruncateLogs = backupSettingsOverview.TruncateLogs,
                VssAgentStatus = (VssAgentStatus)backupSettingsOverview.VssAgentStatus,
                CbtEnabled = backupSettingsOverview.CbtEnabled,
                AutoEnableCbt = backupSettingsOverview.AutoEnableCbt
            };
        }

        /// <summary>
        /// Builds a restore brief from a live virtual machine and its host. The host label falls
        /// back to the host name when the label is null or empty, and the restore destination
        /// starts as the machine's current host.
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(VirtualMachine virtualMachine, Host host)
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
        /// Builds a restore brief and one version entry per backup timestamp, newest first. Every
        /// entry shares the same `backupLocation` object, so primary status, icons and location
        /// text are the same for each version and only the date differs.
        /// </summary>
        public static VirtualMachineRestoreDetailsBrief MapForRestore(VirtualMachineRestoreDetails virtualMachineRestoreDetails, BackupLocationBrief backupLocation, IProviderFactory providerFactory)
        {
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
                ActiveEcHashInKeyStore = virtualMachineRestoreDetails.ActiveEcHashInKeyStore,
                SourcePath = virtualMachineRestoreDetails.SourcePath,
                RestoreStatus = (int)virtualMachineRestoreDetails.RestoreStatus,
                LatestBackupResult = (int)virtualMachineRestoreDetails.LatestBackupResult,
                AllowRestoreOverwrite = virtualMachineRestoreDetails.AllowRestoreOverwrite,
                VmDisallowRestoreReason = (int)virtualMachineRestoreDetails.VmDisallowRestoreReason,
                SelectedDestinationHostId = virtualMachineRestoreDetails.HostId,
                IsLocked = virtualMachineRestoreDetails.RestoreStatus == VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.BeingRestoredSandbox
            };

            var sortedVersions = virtualMachineRestoreDetails.Versions.OrderByDescending(x => x.Date);

            foreach (var version in sortedVersions)
            {
                // For a real location, primary status is the location's own flag, and an unknown
                // (null) flag counts as not primary. For a rotation placeholder, an S3 location
                // counts as not primary and any other type counts as primary.
                var isPrimary = true;

                if (!backupLocation.IsRotationDummy)
                {
                    isPrimary = backupLocation.IsPrimary ?? false;
                }
                else if (backupLocation.LocationType == (int)BackupLocationType.S3)
                {
                    isPrimary = false;
                }

                var backupVersionBrief = new BackupVersionBrief
                {
                    IsPrimary = isPrimary,
                    TimeStamp = version.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    FileNameFriendlyTimeStamp = Helpers.Utilities.FormatDateTime(version, string.Empty, false, false, true),
                    Id = $"{Helpers.Utilities.FormatDateTime(version, string.Empty)} on {backupLocation.Description}",
                    EcHash = virtualMachineRestoreDetails.EcHash,
                    ActiveEcHashInKeyStore = virtualMachineRestoreDetails.ActiveEcHashInKeyStore,
                    BackupLocation = backupLocation,
                    SourcePath = virtualMachineRestoreDetails.SourcePath
                };

                var secondaryLocationText = string.Empty;
                if (backupLocation.ConnectedToHost != null)
                {
                    // The connected host's label is used when present and its name otherwise. If
                    // both are empty, nothing is appended to the `Id` or the label.
                    if (!string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) || !string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostName))
                    {
                        backupVersionBrief.Id += $" connected to {(string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel)}";
                        secondaryLocationText = $" connected to <i class='fa fa-server'></i> {System.Net.WebUtility.HtmlEncode(string.IsNullOrEmpty(backupLocation.ConnectedToHost.HostLabel) ? backupLocation.ConnectedToHost.HostName : backupLocation.ConnectedToHost.HostLabel)}";
                    }
                }

                var sb = new StringBuilder("<div class='text-dark-gray text-slim text-semibold'>");
                // The download icon marks primary versions and the cloud-upload icon marks all
                // others.
                sb.Append(isPrimary ? "<i class='fa fa-download'></i>" : "<i class='fa fa-cloud-upload'></i>");
                sb.Append($" <span class='text-bold'>{Helpers.Utilities.FormatDateTime(version, string.Empty)}</span>");

                var locationIcon = string.Empty;

                // Local, network and S3 locations each get an icon class. Any other location type
                // leaves the class empty, so the `<i>` tag renders with only `fa`.
                switch (backupLocation.LocationType)
                {
                    case (int)BackupLocationType.Local:
                        locationIcon = "fa-hdd-o";
                        break;
                    case (int)BackupLocationType.Network:
                        locationIcon = "fa-sitemap";
                        break;
                    case (int)BackupLocationType.S3:
                        locationIcon = "fa-cloud";
                        break;
                }

                // Location description and host text are HTML-encoded before insertion.
                var locationText = $" on <i class='fa {locationIcon}'></i> {System.Net.WebUtility.HtmlEncode(backupLocation.Description)} {secondaryLocationText}";
                sb.Append($" <span class='text-sm'>{locationText}</span></div>");
                backupVersionBrief.Label = sb.ToString();

                virtualMachineRestoreDetailsBrief.Versions.Add(backupVersionBrief);
            }

            return virtualMachineRestoreDetailsBrief;
        }

        /// <summary>
        /// Reverse mapping for a restore request. The brief's `HostLabel` goes into `HostName`,
        /// mirroring the restore mapping above. Cluster id, restore status, latest result, the
        /// disallow reason and the versions are not carried back.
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
                ActiveEcHashInKeyStore = virtualMachineRestoreDetailsBrief.ActiveEcHashInKeyStore,
                SourcePath = virtualMachineRestoreDetailsBrief.SourcePath,
                AllowRestoreOverwrite = virtualMachineRestoreDetailsBrief.AllowRestoreOverwrite,
            };
        }
    }
}
