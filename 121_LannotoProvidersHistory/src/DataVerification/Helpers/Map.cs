/*
 * Converts backup-location verification status, affected virtual machines and virtual machine
 * details between database rows and column/value dictionaries. The readers hand each Schema column
 * name to IDatabase.ParseDataRowMember and set the matching property. The writers key their
 * dictionaries by the same Schema names, so anything a writer stores can be read back by the
 * reader for that table. The methods are static and keep no shared state, so they can be called in
 * any order.
 */
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Collections.Generic;
using System.Data;
using System;

namespace Lannoto.Providers.History.DataVerification.Helpers {
    public static class Map {
        /// <summary>
        /// Reads one backup-location row. The scan dates, offsets and percentage are parsed as
        /// nullable types, so those columns may be empty. ScanPercentage is read from the
        /// PercentageScanned column.
        /// </summary>
        public static BackupLocationVerificationStatus BackupLocationVerificationStatus(DataRow row, IDatabase database) {
            return new BackupLocationVerificationStatus {
                BackupLocationId = database.ParseDataRowMember<string>(row, Schema.BackupLocation.BackupLocationDbId.Name),
                BackupLocationDescription = database.ParseDataRowMember<string>(row, Schema.BackupLocation.BackupLocationDescription.Name),
                BackupLocationType = database.ParseDataRowMember<LocationType>(row, Schema.BackupLocation.BackupLocationType.Name, true),
                CurrentJobId = database.ParseDataRowMember<string>(row, Schema.BackupLocation.CurrentJobId.Name),
                PreviousJobId = database.ParseDataRowMember<string>(row, Schema.BackupLocation.PreviousJobId.Name),
                ScanStartDate = database.ParseDataRowMember<DateTime?>(row, Schema.BackupLocation.ScanStartDate.Name),
                ScanStartDateTz = database.ParseDataRowMember<string>(row, Schema.BackupLocation.ScanStartDateTz.Name),
                ScanStartDateOffset = database.ParseDataRowMember<int?>(row, Schema.BackupLocation.ScanStartDateOffset.Name),
                ScanEndDate = database.ParseDataRowMember<DateTime?>(row, Schema.BackupLocation.ScanEndDate.Name),
                ScanEndDateTz = database.ParseDataRowMember<string>(row, Schema.BackupLocation.ScanEndDateTz.Name),
                ScanEndDateOffset = database.ParseDataRowMember<int?>(row, Schema.BackupLocation.ScanEndDateOffset.Name),
                ScanPercentage = database.ParseDataRowMember<int?>(row, Schema.BackupLocation.PercentageScanned.Name),
                ScanCompleted = database.ParseDataRowMember<bool>(row, Schema.BackupLocation.ScanCompleted.Name)
            };
        }

        /// <summary>
        /// VersionTime and Dismissed are parsed as non-nullable DateTime and bool. RealmId is read
        /// here, but AffectedVirtualMachinesValues does not set it.
        /// </summary>
        public static AffectedVirtualMachine AffectedVirtualMachines(DataRow row, IDatabase database) {
            return new AffectedVirtualMachine {
                ClusterId = database.ParseDataRowMember<string>(row, Schema.AffectedVirtualMachine.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.AffectedVirtualMachine.VirtualMachineSystemId.Name),
                BackupLocationId = database.ParseDataRowMember<string>(row, Schema.AffectedVirtualMachine.BackupLocationId.Name),
                RealmId = database.ParseDataRowMember<string>(row, Schema.AffectedVirtualMachine.RealmId.Name),
                VersionTime = database.ParseDataRowMember<DateTime>(row, Schema.AffectedVirtualMachine.VersionTime.Name),
                Dismissed = database.ParseDataRowMember<bool>(row, Schema.AffectedVirtualMachine.Dismissed.Name),
            };
        }

        /// <summary>
        /// Counterpart of VirtualMachineDetailsValues. That writer may leave out HostId,
        /// VirtualMachineName and HostName, so these properties can come back empty.
        /// </summary>
        public static BillingVirtualMachineDetails VirtualMachineDetails(DataRow row, IDatabase database) {
            return new BillingVirtualMachineDetails {
                ClusterId = database.ParseDataRowMember<string>(row, Schema.VirtualMachineDetails.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.VirtualMachineDetails.VirtualMachineSystemId.Name),
                HostId = database.ParseDataRowMember<string>(row, Schema.VirtualMachineDetails.HostId.Name),
                VirtualMachineName = database.ParseDataRowMember<string>(row, Schema.VirtualMachineDetails.VirtualMachineName.Name),
                HostName = database.ParseDataRowMember<string>(row, Schema.VirtualMachineDetails.HostName.Name)
            };
        }

        /// <summary>
        /// Builds the column set saved for a location's scan result; the start columns are left
        /// out unless updateStartDate is true. CurrentJobId and PreviousJobId both take jobId. A
        /// null TimeEnded or TimeStarted stays null rather than converting.
        /// </summary>
        public static Dictionary<string, object> BackupLocationVerificationStatusValues(string jobId, BackupLocation backupLocation, BaseOperationResult baseResult, bool updateStartDate) {
            // ScanEndDate is stored as UTC, with the local zone recorded beside it.
            // PercentageScanned and ScanCompleted are never written by this method.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { Schema.BackupLocation.BackupLocationDbId.Name, backupLocation.ID },
                { Schema.BackupLocation.BackupLocationDescription.Name, backupLocation.Description },
                { Schema.BackupLocation.BackupLocationType.Name, (int)backupLocation.LocationType },
                { Schema.BackupLocation.CurrentJobId.Name, jobId },
                { Schema.BackupLocation.PreviousJobId.Name, jobId },
                { Schema.BackupLocation.ScanEndDate.Name, baseResult.TimeEnded?.ToUniversalTime() }
            };

            // The end zone and offset are added even when TimeEnded is null. BaseUtcOffset is the
            // zone's standard offset and ignores daylight saving. For example, a UTC+1 zone gives
            // 60 even while summer time makes the real offset 120. A UTC-5 zone gives -300 after
            // Convert.ToInt16 rounds TotalMinutes.
            data.Add(Schema.BackupLocation.ScanEndDateTz.Name, TimeZoneInfo.Local.Id);
            data.Add(Schema.BackupLocation.ScanEndDateOffset.Name, Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes));

            // When set, the start columns are filled from the same local zone and standard offset
            // as the end columns, so both ends of the scan share one zone record.
            if (updateStartDate) {
                data.Add(Schema.BackupLocation.ScanStartDate.Name, baseResult.TimeStarted?.ToUniversalTime());
                data.Add(Schema.BackupLocation.ScanStartDateTz.Name, TimeZoneInfo.Local.Id);
                data.Add(Schema.BackupLocation.ScanStartDateOffset.Name, Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes));
            }

            return data;
        }

        /// <summary>
        /// Writes only the identifying columns and CurrentJobId. PreviousJobId and the scan columns
        /// are not in this dictionary. LocationType is stored as its integer value, which the
        /// reader parses back into LocationType.
        /// </summary>
        public static Dictionary<string, object> BackupLocationVerificationStatusJobValues(string jobId, BackupLocation backupLocation) {
            return new Dictionary<string, object> {
                { Schema.BackupLocation.BackupLocationDbId.Name, backupLocation.ID },
                { Schema.BackupLocation.BackupLocationDescription.Name, backupLocation.Description },
                { Schema.BackupLocation.BackupLocationType.Name, (int)backupLocation.LocationType },
                { Schema.BackupLocation.CurrentJobId.Name, jobId }
            };
        }

        /// <summary>
        /// ToUniversalTime treats a versionTime whose Kind is Unspecified as local time and returns
        /// a Utc value unchanged. For example, 10:00 Unspecified on a UTC+2 machine is stored as
        /// 08:00.
        /// </summary>
        public static Dictionary<string, object> AffectedVirtualMachinesValues(VirtualMachineBase virtualMachine, HostBase host, string backupLocationId, DateTime versionTime, bool dismissed) {
            var data = new Dictionary<string, object> {
                { Schema.AffectedVirtualMachine.VirtualMachineSystemId.Name, virtualMachine.VirtualMachineSystemId },
                { Schema.AffectedVirtualMachine.ClusterId.Name, host.ClusterId },
                { Schema.AffectedVirtualMachine.BackupLocationId.Name, backupLocationId },
                { Schema.AffectedVirtualMachine.VersionTime.Name, versionTime.ToUniversalTime() },
                { Schema.AffectedVirtualMachine.Dismissed.Name, dismissed }
            };

            // VirtualMachineDbId is added only when the ID has a non-whitespace character. An ID
            // of " " is left out here, whereas the host checks in VirtualMachineDetailsValues use
            // IsNullOrEmpty and would keep " ".
            if (!string.IsNullOrWhiteSpace(virtualMachine.ID)) {
                data.Add(Schema.AffectedVirtualMachine.VirtualMachineDbId.Name, virtualMachine.ID);
            }

            return data;
        }

        /// <summary>
        /// VirtualMachineSystemId and ClusterId are always written. The host ID, VM name and host
        /// name are added only when they are non-empty, so a null or "" value never appears in the
        /// dictionary.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineDetailsValues(HostBase host, VirtualMachineBase virtualMachine) {
            Dictionary<string, object> data = new Dictionary<string, object> {
                { Schema.VirtualMachineDetails.VirtualMachineSystemId.Name, virtualMachine.VirtualMachineSystemId },
                { Schema.VirtualMachineDetails.ClusterId.Name, host.ClusterId }
            };

            if (!string.IsNullOrEmpty(host.ID)) {
                data.Add(Schema.VirtualMachineDetails.HostId.Name, host.ID);
            }

            if (!string.IsNullOrEmpty(virtualMachine.VirtualMachineName)) {
                data.Add(Schema.VirtualMachineDetails.VirtualMachineName.Name, virtualMachine.VirtualMachineName);
            }

            if (!string.IsNullOrEmpty(host.HostName)) {
                data.Add(Schema.VirtualMachineDetails.HostName.Name, host.HostName);
            }

            return data;
        }
    }
}
