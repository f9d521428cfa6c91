/*
 * Maps data-verification settings and per-account verification results into brief transfer
 * objects. The settings are converted in both directions. The report for an account looks up that
 * account's verification record by backup location id, queries the archived job provider for the
 * related job result, and converts the affected virtual machines with the list helper.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.OffsiteServer.Interfaces;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System;
using System.Collections.Generic;
using Dto = Lannoto.Contracts.OffsiteServer.Service.Data.Dto;

namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class DataVerificationMapper
    {
        public static DataVerificationSetting ToDataVerificationSetting(this DataVerificationSettingBrief setting)
        {
            return new DataVerificationSetting
            {
                DataVerificationSettingEnabled = setting.DataVerificationSettingEnabled,
                ID = setting.Id,
            };
        }

        public static DataVerificationSettingBrief ToDataVerificationSettingBrief(this DataVerificationSetting setting)
        {
            // If no setting exists, create a default one
            if (setting is null)
            {
                // The default setting is enabled, and its ID keeps the type's default value.
                setting = new DataVerificationSetting
                {
                    DataVerificationSettingEnabled = true
                };
            }
            return new DataVerificationSettingBrief
            {
                DataVerificationSettingEnabled = setting.DataVerificationSettingEnabled,
                Id = setting.ID
            };
        }

        public static DataVerificationReportBrief ToDataVerificationReportBrief(this AccountBrief account, List<BackupLocationVerificationStatus> verifications, IOffsiteServerProviderFactory providerFactory)
        {
            // The lookup returns the first record whose location id matches. A null or empty list,
            // or no match, leaves the report marked as never scanned.
            var verification = verifications?.Find(v => v.BackupLocationId == account.BackupLocation.Id);

            var data = new DataVerificationReportBrief
            {
                Id = account.Id,
                DisplayName = account.DisplayName,
                Username = ((CredentialBrief)account).Username,
                BackupLocation = account.BackupLocation,
                NeverScanned = true
            };

            if (verification != null)
            {
                // The previous job id is used when it is non-empty and the current job id
                // otherwise. For example, PreviousJobId "" with CurrentJobId "J2" queries "J2".
                var jobResults = providerFactory.ArchivedJobProvider.GetJobResult(string.IsNullOrEmpty(verification.PreviousJobId) ? verification.CurrentJobId : verification.PreviousJobId);

                // The report counts as never scanned only when both the start and end dates are
                // null; one date alone clears the flag.
                data.NeverScanned = verification.ScanStartDate is null && verification.ScanEndDate is null;
                data.AffectedVirtualMachines = verification.AffectedVirtualMachines.ToAffectedVirtualMachineBrief();
                data.JobFailed = jobResults.OperationResult.JobResult == Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Failure;
                data.ScanPercentage = verification.ScanPercentage ?? 0;
                // The in-progress flag is always false on this path, whatever the record holds.
                data.ScanInProgress = false;
                data.ScanCompleted = verification.ScanCompleted;
                data.CorruptionDetected = verification.CorruptionDetected;
                // The stored dates are converted to the server's local time.
                data.ScanEndDate = verification.ScanEndDate?.ToLocalTime();
                data.ScanStartDate = verification.ScanStartDate?.ToLocalTime();
                data.PreviousJobId = verification.PreviousJobId;
                data.CurrentJobId = verification.CurrentJobId;
            }

            return data;
        }

        public static List<AffectedVirtualMachineBrief> ToAffectedVirtualMachineBrief(this List<AffectedVirtualMachine> vms)
        {
            var data = new List<AffectedVirtualMachineBrief>();
            // A null list throws NullReferenceException here.
            foreach (var vm in vms)
            {
                data.Add(new AffectedVirtualMachineBrief
                {
                    ClusterId = vm.ClusterId,
                    HostId = vm.HostId,
                    HostName = vm.HostName,
                    LatestCorruptedVersion = (vm.VersionTime != DateTime.MinValue ? vm.VersionTime : null as DateTime?),
                    RealmId = vm.RealmId,
                    VirtualMachineSystemId = vm.VirtualMachineSystemId,
                    VirtualMachineName = vm.VirtualMachineName
                });

            }
            return data;
        }
    }
}
