/*
 * Declares storage of per-backup-location verification statuses. The calls query them, check for
 * detected corruption, delete by one id or a list, upsert from a Job with an optional config, and
 * dismiss an affected virtual machine.
 */
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.History
{
    public interface IDataVerificationDatabaseProvider
    {
        List<BackupLocationVerificationStatus> QueryBackupLocationsVerificationStatuses();
        bool CorruptionDetected();
        void DeleteBackupLocationVerificationStatus(List<string> backupLocationIds);
        void DeleteBackupLocationVerificationStatus(string backupLocationId);
        void UpsertBackupLocationVerificationStatus(Job job, IConfig config = null);
        void DismissAffectedVirtualMachine(string virtualMachineSystemId, string clusterId, DateTime? version);
    }
}
