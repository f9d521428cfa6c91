/*
 * Converts a backup location's verification status into the brief sent to the UI, formatting its
 * dates in local time. It collapses the affected virtual machine list so each VM, identified by
 * system id plus cluster id, appears once with its most recent corrupted version. A side
 * dictionary keeps the raw latest DateTime for each brief, so later entries can be compared
 * without parsing the formatted strings.
 */
using System;
using System.Linq;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class DataVerificationSettingMapper
    {
        /// <summary>
        /// jobFailed is copied through, ScanInProgress is always false in the result, and a missing
        /// ScanPercentage becomes 0.
        /// </summary>
        public static BackupLocationVerificationStatusBrief Map
        (BackupLocationVerificationStatus verificationStatus, bool jobFailed)
        {
            // A null date is passed on to FormatDateTime as null.
            var scanResults = new BackupLocationVerificationStatusBrief()
            {
                CurrentJobId = verificationStatus.CurrentJobId,
                PreviousJobId = verificationStatus.PreviousJobId,
                BackupLocationId = verificationStatus.BackupLocationId,
                ScanPercentage = verificationStatus.ScanPercentage ?? 0,
                CorruptionDetected = verificationStatus.CorruptionDetected,
                ScanCompleted = verificationStatus.ScanCompleted,
                ScanStartDate = Utilities.FormatDateTime(verificationStatus.ScanStartDate?.ToLocalTime()),
                ScanStartDateFormatted = Utilities.FormatDateTime(verificationStatus.ScanStartDate?.ToLocalTime(), isUtc: false, showFullDateTime: false),
                ScanEndDate = Utilities.FormatDateTime(verificationStatus.ScanEndDate?.ToLocalTime()),
                ScanEndDateFormatted = Utilities.FormatDateTime(verificationStatus.ScanEndDate?.ToLocalTime(), isUtc: false, showFullDateTime: false),
                ScanInProgress = false,
                AffectedVirtualMachines = new System.Collections.Generic.List<AffectedVirtualMachineBrief>(),
                JobFailed = jobFailed
            };

            // Keyed by the brief objects created in this loop; it holds the DateTime behind each
            // brief's formatted LatestCorruptedVersion.
            var latestVersionTimes = new System.Collections.Generic.Dictionary<AffectedVirtualMachineBrief, DateTime>();
            foreach (var virtualMachine in verificationStatus.AffectedVirtualMachines)
            {
                // A linear search over the briefs added so far, so the cost grows with the square
                // of the input count; a match needs both VirtualMachineSystemId and ClusterId to
                // be equal.
                var existingScanResultVm = scanResults.AffectedVirtualMachines.FirstOrDefault(x => x.VirtualMachineSystemId.Equals(virtualMachine.VirtualMachineSystemId) &&
                                                        x.ClusterId.Equals(virtualMachine.ClusterId));
                if (existingScanResultVm == null)
                {
                    // First entry for a VM: a MinValue VersionTime gives an empty
                    // LatestCorruptedVersion, although LatestCorruptedVersionDate is still
                    // formatted from it.
                    existingScanResultVm = new AffectedVirtualMachineBrief()
                    {
                        BackupLocationId = virtualMachine.BackupLocationId,
                        ClusterId = virtualMachine.ClusterId,
                        HostId = virtualMachine.HostId,
                        HostName = virtualMachine.HostName,
                        VirtualMachineName = virtualMachine.VirtualMachineName,
                        VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                        LatestCorruptedVersion = virtualMachine.VersionTime == DateTime.MinValue ? string.Empty
                                                 : Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), isUtc: false, showFullDateTime: false),
                        LatestCorruptedVersionDate = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), isUtc: false, showFullDateTime: true)
                    };
                    scanResults.AffectedVirtualMachines.Add(existingScanResultVm);
                    latestVersionTimes[existingScanResultVm] = virtualMachine.VersionTime;
                }
                else if (virtualMachine.VersionTime != DateTime.MinValue && latestVersionTimes[existingScanResultVm] < virtualMachine.VersionTime)
                {
                    // Later entries replace the version only when they are set and newer: times of
                    // 10:00, 12:00 and 11:00 leave 12:00, and a MinValue first entry is replaced
                    // by any real time that follows.
                    latestVersionTimes[existingScanResultVm] = virtualMachine.VersionTime;
                    existingScanResultVm.LatestCorruptedVersion = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), isUtc: false, showFullDateTime: false);
                    existingScanResultVm.LatestCorruptedVersionDate = Utilities.FormatDateTime(virtualMachine.VersionTime.ToLocalTime(), isUtc: false, showFullDateTime: true);
                }
            }

            return scanResults;
        }
    }
}
