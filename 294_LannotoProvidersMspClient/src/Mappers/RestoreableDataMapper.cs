/*
 * Converts VM restore details into RestorableData records for a given backup location id. It
 * copies identity fields, casts enum values to int, and builds per-version entries newest first.
 * The single-item overload does the work, and the list overload applies it to each item.
 * MapVersionsForRestore builds only the version entries, and without the serialized extra
 * information.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Lannoto.Contracts.Mappers.Helpers;
using WelleRix.Contracts.Dto.InstructionResponses;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Providers.MspClient.Mappers
{
    public static class RestoreableDataMapper
    {
        /// <summary>
        /// Version details and plain versions are sorted separately, so the two lists are not
        /// aligned by index.
        /// </summary>
        public static RestorableData MapForRestore(VirtualMachineRestoreDetails virtualMachineRestoreDetails,string backupLocationId)
        {
            var result = new RestorableData()
            {
                VirtualMachineSystemId = virtualMachineRestoreDetails.VirtualMachineSystemId,
                ClusterId = virtualMachineRestoreDetails.ClusterId,
                HostId = virtualMachineRestoreDetails.HostId,
                VirtualMachineName = virtualMachineRestoreDetails.VirtualMachineName,
                BackupFolderPath = virtualMachineRestoreDetails.SourcePath,
                BackupLocationId = backupLocationId,
                HostName = virtualMachineRestoreDetails.HostName,
                LatestBackupResult = (int)virtualMachineRestoreDetails.LatestBackupResult,
                RestoreStatus = (int)virtualMachineRestoreDetails.RestoreStatus,
                HostType = (int)virtualMachineRestoreDetails.HostType,
                VersionDetails = new List<RestorableDataVersionDetails>(),
                EcHash = virtualMachineRestoreDetails.EcHash
            };

            if (virtualMachineRestoreDetails.VersionDetails != null)
            {
                // The realm id is serialized once, and the same string is attached to every
                // version entry.
                var serializedRestoreAdditionalInformation = new RestoreAdditionalInformation()
                {
                    RealmId = virtualMachineRestoreDetails.RealmId
                }.Serialize();

                // Sorted by each version converted to local time, newest first. A null
                // VersionDetails leaves the list empty instead of failing.
                foreach (var version in virtualMachineRestoreDetails.VersionDetails.OrderByDescending(x => x.Version.ToLocalDateTime()))
                {
                    result.VersionDetails.Add(new RestorableDataVersionDetails()
                    {
                        Version = version.Version,
                        CustomerId = virtualMachineRestoreDetails.CustomerId,
                        TimezoneId = version.TimezoneId,
                        TimezoneOffset = version.TimezoneOffset,
                        VersionFormat = (int)version.VersionFormat,
                        ConsistencyType = (WelleRix.Contracts.Dto.Enums.Common.BackupHistoryConsistencyType)version.ConsistencyType,
                        EcHash = virtualMachineRestoreDetails.EcHash,
                        BackupFolderPath = virtualMachineRestoreDetails.SourcePath,
                        SerializedBackupVersionExtraInfo = serializedRestoreAdditionalInformation
                    });
                }
            }

            // Versions must be non-null; it is iterated without a check.
            foreach (var version in virtualMachineRestoreDetails.Versions)
            {
                result.Versions.Add(version);
            }

            // Replaces the list with a new one, sorted descending by the element type's default
            // comparison.
            result.Versions = result.Versions.OrderByDescending(x=>x).ToList();

            return result;
        }

        public static List<RestorableData> MapForRestore(List<VirtualMachineRestoreDetails> virtualMachineRestoreDetails, string backupLocationId)
        {
            // Each element is mapped with the same backup location id. A null list throws from
            // Select.
            return virtualMachineRestoreDetails.Select(s => MapForRestore(s, backupLocationId)).ToList();
        }

        public static List<RestorableDataVersionDetails> MapVersionsForRestore(VirtualMachineRestoreDetails virtualMachineRestoreDetails)
        {
            // Uses the same ordering and copied fields as the single-item overload.
            // SerializedBackupVersionExtraInfo is left unset, and VersionDetails is not
            // null-checked here.
            return virtualMachineRestoreDetails.VersionDetails.OrderByDescending(x => x.Version.ToLocalDateTime()).Select(detail => new RestorableDataVersionDetails()
            {
                Version = detail.Version,
                CustomerId = virtualMachineRestoreDetails.CustomerId,
                TimezoneId = detail.TimezoneId,
                TimezoneOffset = detail.TimezoneOffset,
                VersionFormat = (int)detail.VersionFormat,
                ConsistencyType = (WelleRix.Contracts.Dto.Enums.Common.BackupHistoryConsistencyType)detail.ConsistencyType,
                EcHash = virtualMachineRestoreDetails.EcHash,
                BackupFolderPath = virtualMachineRestoreDetails.SourcePath
            }).ToList();
        }

    }
}
