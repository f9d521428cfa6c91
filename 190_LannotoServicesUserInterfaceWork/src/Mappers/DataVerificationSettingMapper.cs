/*
 * Converts a backup location's verification status into a UI brief. It copies the scan fields,
 * formats dates in local time in two styles, and merges affected virtual machine entries so each
 * pair of system id and cluster id appears once. For a repeated pair, the brief keeps the
 * formatted time of the newest VersionTime that is not MinValue, tracked as raw times in a local
 * dictionary. A null scan percentage becomes 0, and ScanInProgress is always false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class DataVerificationSettingMapper
    {
        /// <summary>
        /// jobFailed is copied straight onto the brief; this method does not work it out.
        /// </summary>
        public static BackupLocationVerificationStatusBrief Map(BackupLocationVerificationStatus verificationStatus, bool jobFailed)
        {
            var result = new BackupLocationVerificationStatusBrief()
            {
                CurrentJobId = verificationStatus.CurrentJobId,
                PreviousJobId = verificationStatus.PreviousJobId,
                BackupLocationId = verificationStatus.BackupLocationId,
                CorruptionDetected = verificationStatus.CorruptionDetected,
                ScanPercentage = verificationStatus.ScanPercentage ?? 0,
                ScanCompleted = verificationStatus.ScanCompleted,
                ScanStartDate = Utilities.FormatDateTime(verificationStatus.ScanStartDate?.ToLocalTime(), string.Empty, false, true),
                ScanStartDateFormatted = Utilities.FormatDateTime(verificationStatus.ScanStartDate?.ToLocalTime(), string.Empty, false, false),
                ScanEndDate = Utilities.FormatDateTime(verificationStatus.ScanEndDate?.ToLocalTime(), string.Empty, false, true),
                ScanEndDateFormatted = Utilities.FormatDateTime(verificationStatus.ScanEndDate?.ToLocalTime(), string.Empty, false, false),
                ScanInProgress = false,
                AffectedVirtualMachines = new List<AffectedVirtualMachineBrief>(),
                JobFailed = jobFailed
            };
            
            // Keyed by a Tuple of system id and cluster id. Tuple equality compares the
            // components, so equal pairs reach the same entry. Raw times are kept so comparisons
            // never parse formatted strings.
            var latestVersionTimes = new Dictionary<object, DateTime>();
            foreach (var virtualMachine in verificationStatus.AffectedVirtualMachines)
            {
                //If we don't have this VM, add it
                var vmResult = result.AffectedVirtualMachines.FirstOrDefault(x =>
                    x.VirtualMachineSystemId.Equals(virtualMachine.VirtualMachineSystemId) &&
                    x.ClusterId.Equals(virtualMachine.ClusterId));

                // The first sighting of a pair stores its time even when that time is MinValue, in
                // which case LatestCorruptedVersion is left empty. The else branch relies on this
                // entry already existing.
                if (vmResult == null)
                {
                    latestVersionTimes[Tuple.Create(virtualMachine.VirtualMachineSystemId, virtualMachine.ClusterId)] = virtualMachine.VersionTime;
                    result.AffectedVirtualMachines.Add(new AffectedVirtualMachineBrief()
                    {
                        BackupLocationId = virtualMachine.BackupLocationId,
                        ClusterId = virtualMachine.ClusterId,
                        HostId = virtualMachine.HostId,
                        HostName = virtualMachine.HostName,
                        VirtualMachineName = virtualMachine.VirtualMachineName,
                        VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                        LatestCorruptedVersion = virtualMachine.VersionTime == DateTime.MinValue ? string.Empty : Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), string.Empty, false, false),
                        LatestCorruptedVersionDate = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), string.Empty, false, true),
                    });
                }
                else
                {
                    // The newest raw VersionTime seen for this VM is kept and compared against
                    // the raw VersionTime of the current entry.
                    var versionKey = Tuple.Create(virtualMachine.VirtualMachineSystemId, virtualMachine.ClusterId);
                    // MinValue entries never replace the stored time. For example, entries at
                    // 10:00 and then 09:00 keep 10:00, and a later 11:00 replaces it and reformats
                    // both strings.
                    if (virtualMachine.VersionTime != DateTime.MinValue && latestVersionTimes[versionKey] < virtualMachine.VersionTime)
                    {
                        latestVersionTimes[versionKey] = virtualMachine.VersionTime;
                        vmResult.LatestCorruptedVersion = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), string.Empty, false, false);
                        vmResult.LatestCorruptedVersionDate = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), string.Empty, false, true);
                    }
                }
            }
            return result;
        }
    }
}
