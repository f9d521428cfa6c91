/*
 * Turns VirtualMachineRestoreDetails records into the brief DTOs used for seed import and reverse
 * seed, all through static methods with no shared state. The import path copies host and VM fields
 * and reduces the version list to one timestamp string from the newest version. The reverse-seed
 * path copies the same fields, then builds one VersionDetailsBrief per version through the two
 * VersionDetails overloads, each with an HTML label naming the backup location. The list overloads
 * call the single-item overloads in input order.
 */
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class SeedMapper
    {
        // Import Seed
        public static VirtualMachineSeedImportDetailsBrief ToVirtualMachineSeedImportDetailsBrief(VirtualMachineRestoreDetails vmRestoreDetails)
        {
            // HostLabel is filled from HostName, so both always match; IsLocked is true only for
            // the IsLocked restore status.
            VirtualMachineSeedImportDetailsBrief virtualMachineSeedImportDetailsBrief = new VirtualMachineSeedImportDetailsBrief
            {
                HostName = vmRestoreDetails.HostName,
                ClusterId = vmRestoreDetails.ClusterId,
                HostId = vmRestoreDetails.HostId,
                HostLabel = vmRestoreDetails.HostName,
                HostType = (int)vmRestoreDetails.HostType,
                VirtualMachineSystemId = vmRestoreDetails.VirtualMachineSystemId,
                VirtualMachineName = vmRestoreDetails.VirtualMachineName,
                IsLocked = vmRestoreDetails.RestoreStatus == VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.IsLocked,
                SourcePath = vmRestoreDetails.SourcePath,
            };

            // With a null or empty version list, VersionTimeStamp is left unassigned on the brief.
            if (vmRestoreDetails.VersionDetails != null && vmRestoreDetails.VersionDetails.Any())
            {
                // Only the greatest Version is kept, formatted with the invariant culture to
                // millisecond precision, and K appends the zone or offset designator.
                virtualMachineSeedImportDetailsBrief.VersionTimeStamp = vmRestoreDetails.VersionDetails.OrderByDescending(o => o.Version).First().Version.ToString("yyyy-MM-dd HH:mm:ss.fffK", CultureInfo.InvariantCulture);
            }
            return virtualMachineSeedImportDetailsBrief;
        }

        public static List<VirtualMachineSeedImportDetailsBrief> ToVirtualMachineSeedImportDetailsBrief(List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            List<VirtualMachineSeedImportDetailsBrief> virtualMachineSeedImportDetailsBrief = new List<VirtualMachineSeedImportDetailsBrief>();
            // Output keeps input order, an empty list gives an empty result, and a null list
            // throws when the foreach starts.
            foreach (VirtualMachineRestoreDetails o in vmRestoreDetails)
            {
                virtualMachineSeedImportDetailsBrief.Add(ToVirtualMachineSeedImportDetailsBrief(o));
            }
            return virtualMachineSeedImportDetailsBrief;
        }

        // Reverse Seed
        public static VirtualMachineReverseSeedDetailsBrief ToVirtualMachineReverseSeedDetailsBrief(VirtualMachineRestoreDetails vmRestoreDetails, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            // Same field copy as the import brief, except that SourcePath is not set here.
            VirtualMachineReverseSeedDetailsBrief virtualMachineReverseSeedDetailsBrief = new VirtualMachineReverseSeedDetailsBrief
            {
                HostName = vmRestoreDetails.HostName,
                ClusterId = vmRestoreDetails.ClusterId,
                HostId = vmRestoreDetails.HostId,
                HostLabel = vmRestoreDetails.HostName,
                HostType = (int)vmRestoreDetails.HostType,
                VirtualMachineSystemId = vmRestoreDetails.VirtualMachineSystemId,
                VirtualMachineName = vmRestoreDetails.VirtualMachineName,
                IsLocked = vmRestoreDetails.RestoreStatus == VirtualMachineRestoreDetails.VirtualMachineRestoreStatus.IsLocked,
            };

            // The guard is needed because the list overload of VersionDetails calls Select on
            // VersionDetails, which would throw on null.
            if (vmRestoreDetails.VersionDetails != null && vmRestoreDetails.VersionDetails.Any())
            {
                virtualMachineReverseSeedDetailsBrief.VersionDetails = VersionDetails(vmRestoreDetails, backupLocation);
            }

            return virtualMachineReverseSeedDetailsBrief;
        }

        public static List<VirtualMachineReverseSeedDetailsBrief> ToVirtualMachineReverseSeedDetailsBrief(List<VirtualMachineRestoreDetails> vmRestoreDetails, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            List<VirtualMachineReverseSeedDetailsBrief> virtualMachineReverseSeedDetailsBrief = new List<VirtualMachineReverseSeedDetailsBrief>();
            foreach (VirtualMachineRestoreDetails o in vmRestoreDetails)
            {
                virtualMachineReverseSeedDetailsBrief.Add(ToVirtualMachineReverseSeedDetailsBrief(o, backupLocation));
            }
            return virtualMachineReverseSeedDetailsBrief;
        }

        /// <summary>
        /// Builds the brief for one version; vmRestoreDetails supplies only CustomerId and RealmId.
        /// </summary>
        public static VersionDetailsBrief VersionDetails(VirtualMachineRestoreDetails vmRestoreDetails, VersionDetails versionDetails, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            VersionDetailsBrief versionDetailsBrief = new VersionDetailsBrief
            {
                Id = Guid.NewGuid().ToString(),
                CustomerId = vmRestoreDetails.CustomerId,
                VersionFormat = (int)versionDetails.VersionFormat,
                UtcTimestamp = versionDetails.Version,
                FileNameFriendlyTimeStamp = Library.Helpers.Utilities.FormatDateTime(versionDetails.Version.ToLocalDateTime(), string.Empty, false, false, true),
                TimezoneId = versionDetails.TimezoneId,
                TimezoneOffset = versionDetails.TimezoneOffset,
                RealmId = vmRestoreDetails.RealmId
            };
            string timeStamp = Library.Helpers.Utilities.FormatDateTime(versionDetails.Version.ToLocalDateTime(), string.Empty, false, false, false);
            // The label is HTML markup: a download icon, the bold timestamp, then small text with
            // a disk icon and the backup location.
            StringBuilder label = new StringBuilder("<i class='fa fa-download'></i>");
            label.Append(" <span class='text-bold'>" + timeStamp + "</span>");
            string iconName = "fa-hdd-o";
            // The location goes in through its string conversion; a null backupLocation
            // interpolates as an empty string.
            string backupLocationString = $" on <i class='fa {iconName}'></i> {backupLocation}";
            label.Append(" <span class='text-sm'>" + backupLocationString + "</span>");

            versionDetailsBrief.Label = label.ToString();
            return versionDetailsBrief;
        }

        public static List<VersionDetailsBrief> VersionDetails(VirtualMachineRestoreDetails vmRestoreDetails, Vmb.SharedContracts.Data.Config.BackupLocation backupLocation)
        {
            // Maps every version in its stored order, unlike the import path, which keeps only the
            // newest.
            return vmRestoreDetails.VersionDetails.Select(versionDetail => VersionDetails(vmRestoreDetails, versionDetail, backupLocation)).ToList();
        }
    }
}
