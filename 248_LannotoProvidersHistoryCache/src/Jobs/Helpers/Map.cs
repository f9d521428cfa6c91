/*
 * Converts archived job records between in-memory job objects and the shapes the history database
 * uses. The write side returns dictionaries keyed by Schema column names, built from a job
 * together with its source and destination locations, hosts, virtual machines, user and realm. The
 * read side rebuilds job objects or history DTOs from a DataRow through
 * IDatabase.ParseDataRowMember. Times are written as UTC with the local zone id and base offset in
 * minutes beside them; reading either re-marks them as UTC or converts them to local time, and
 * falls back to the current zone when the zone columns are empty. Operation results are written
 * and read by their concrete type, and data verification results are stored as JSON after their
 * location credentials are cleared.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationResults;
using Lannoto.Contracts.Interfaces.Database;

using WelleRix.Contracts.Dto.History;

namespace Lannoto.Providers.History.Cache.Jobs.Helpers
{
    /// <summary>
    /// Holds only static methods and no fields, so callers share no state. Each write method has a
    /// read counterpart that must use the same Schema column names and value types: enums go in as
    /// int and are parsed back as enums, and JSON columns must be read with the serializer that
    /// wrote them.
    /// </summary>
    public static class Map
    {
        /// <summary>
        /// Builds the insert values for one file row of an archived job. The id and the parent key
        /// come from the caller rather than from jobFile, so the same JobFile can be written under
        /// any archived job. ActionCode is stored as its int value, and ArchivedJobFile parses it
        /// back into the enum.
        /// </summary>
        public static Dictionary<string, object> ArchivedJobFileValues(JobFile jobFile, string archivedJobFileId, string archivedJobFk)
        {
            Dictionary<string, object> batchInserts = new Dictionary<string, object>
            {
                { Schema.ArchivedJobFile.ArchivedJobFileId.Name, archivedJobFileId },
                { Schema.ArchivedJobFile.ArchivedJobFk.Name, archivedJobFk },
                { Schema.ArchivedJobFile.SourceFilePath.Name, jobFile.SourceFilePath },
                { Schema.ArchivedJobFile.DestinationFilePath.Name, jobFile.DestinationFilePath },
                { Schema.ArchivedJobFile.ActionCode.Name, (int)jobFile.ActionCode }
            };
            return batchInserts;
        }

        /// <summary>
        /// Builds one archived-job row as a column-name to value dictionary. Columns that are
        /// always present go in the initializer, and optional groups are added only when their
        /// source object is non-null, so a missing host or location leaves those columns out of the
        /// dictionary instead of writing nulls. Dictionary.Add throws on a repeated key, so every
        /// optional block must add keys that no earlier step has added.
        /// </summary>
        public static Dictionary<string, object> ArchivedJobValues(
                ArchivedJob job,
                BackupLocation sourceBackupLocation,
                Host sourceHost,
                VirtualMachine sourceVirtualMachine,
                BackupLocation destinationBackupLocation,
                Host destinationHost,
                VirtualMachine destinationVirtualMachine,
                string userId,
                string userName,
                Guid realmId)
        {
            // These stay null unless the matching time exists. The three scheduled values are
            // always written, so a job with no schedule still sends TimeScheduled, its zone and
            // its offset as null. The started and ended values are written only inside the
            // OperationResult block further down.
            DateTime? timeScheduled = null;
            string? timeScheduledTz = null;
            int? timeScheduledOffset = null;
            DateTime? timeStarted = null;
            string? timeStartedTz = null;
            int? timeStartedOffset = null;
            DateTime? timeEnded = null;
            string? timeEndedTz = null;
            int? timeEndedOffset = null;
            // ToUniversalTime treats a Local or Unspecified value as local time and leaves a Utc
            // value unchanged. For example, 09:00 local on a UTC+02:00 machine is stored as 07:00,
            // with the machine's zone id and an offset of 120.
            if (job.ScheduledTime.HasValue)
            {
                timeScheduled = job.ScheduledTime.Value.ToUniversalTime();
                timeScheduledTz = TimeZoneInfo.Local.Id;
                // BaseUtcOffset is the zone's standard offset and does not include daylight
                // saving, so a UTC-05:00 zone is recorded as -300 even during summer time.
                // Convert.ToInt16 rounds the minutes to the nearest whole number; a UTC+05:30 zone
                // gives 330.
                timeScheduledOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            // DestinationHostId starts as an empty string and is replaced only when a destination
            // host with a non-blank ID is supplied, so that column is never left out. Deleted and
            // SplaLicense go through Convert.ToBoolean, so any non-zero value of a numeric source
            // becomes true.
            Dictionary<string, object> batchInserts = new Dictionary<string, object>
            {
                { Schema.ArchivedJob.ArchivedJobId.Name, job.ID },
                { Schema.ArchivedJob.JobId.Name, job.JobId },
                { Schema.ArchivedJob.JobGroupId.Name, job.JobGroupId },
                { Schema.ArchivedJob.ClusterId.Name, job.ClusterId },
                { Schema.ArchivedJob.SourceHostId.Name, job.SourceHostId },
                { Schema.ArchivedJob.SourceVirtualMachineDbId.Name, job.SourceVirtualMachineDbId },
                { Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, job.SourceVirtualMachineSystemId },
                { Schema.ArchivedJob.SourceVmName.Name, job.SourceVmName },
                { Schema.ArchivedJob.DestinationHostId.Name, string.Empty },
                { Schema.ArchivedJob.UserId.Name, userId },
                { Schema.ArchivedJob.UserName.Name, userName },
                { Schema.ArchivedJob.JobOperationType.Name, (int)job.JobType.OperationType },
                { Schema.ArchivedJob.JobSubOperationType.Name, (int)job.JobType.SubOperationType },
                { Schema.ArchivedJob.TriggerType.Name, (int)job.TriggerType },
                { Schema.ArchivedJob.TimeScheduled.Name, timeScheduled },
                { Schema.ArchivedJob.TimeScheduledTz.Name, timeScheduledTz },
                { Schema.ArchivedJob.TimeScheduledOffset.Name, timeScheduledOffset },
                { Schema.ArchivedJob.Deleted.Name, Convert.ToBoolean(job.Deleted) },
                { Schema.ArchivedJob.LicenseKey.Name, job.OperationResult.LicenseKey },
                { Schema.ArchivedJob.SplaLicense.Name, Convert.ToBoolean(job.OperationResult.SplaLicense) }
            };
            // A source location supplies its id, its type as an int, and its Description as the
            // name. The Details column is then built according to its concrete type.
            if (sourceBackupLocation != null)
            {
                batchInserts.Add(Schema.ArchivedJob.SourceBackupLocationId.Name, sourceBackupLocation.ID);
                batchInserts.Add(Schema.ArchivedJob.SourceBackupLocationType.Name, (int)sourceBackupLocation.LocationType);
                batchInserts.Add(Schema.ArchivedJob.SourceBackupLocationName.Name, sourceBackupLocation.Description);
                // The switch has no default, so a location type not listed here gets no
                // SourceBackupLocationDetails key. Each cast requires the runtime object to be of
                // the class that matches its LocationType; otherwise it throws
                // InvalidCastException.
                switch (sourceBackupLocation.LocationType)
                {
                    case LocationType.LocalDisk:
                    {
                        // Adding a string to the object calls its ToString. When the location has
                        // a connected host, " on " and that host's name are appended, so a
                        // location that prints as D:\Backups on host HV01 is stored as "D:\Backups
                        // on HV01".
                        LocalBackupLocation? localBackupLocation = (LocalBackupLocation)sourceBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.SourceBackupLocationDetails.Name,
                            localBackupLocation + ((localBackupLocation.ConnectedToHost != null) ? $" on {localBackupLocation.ConnectedToHost.HostName}" : string.Empty));
                        break;
                    }
                    case LocationType.NetworkLocation:
                    {
                        NetworkBackupLocation? networkBackupLocation = (NetworkBackupLocation)sourceBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.SourceBackupLocationDetails.Name,
                            networkBackupLocation.ToString());
                        break;
                    }
                    case LocationType.ServerLocation:
                    {
                        ServerBackupLocation? serverBackupLocation = (ServerBackupLocation)sourceBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.SourceBackupLocationDetails.Name,
                            serverBackupLocation.ToString());
                        break;
                    }
                    case LocationType.CloudLocation:
                    {
                        CloudBackupLocation? cloudBackupLocation = (CloudBackupLocation)sourceBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.SourceBackupLocationDetails.Name,
                            cloudBackupLocation.ToString());
                        break;
                    }
                    case LocationType.AmazonS3Location:
                    {
                        S3BackupLocation? amazonS3BackupLocation = (S3BackupLocation)sourceBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.SourceBackupLocationDetails.Name,
                            amazonS3BackupLocation.ToString());
                        break;
                    }
                }
            }
            // Only the Details column for the destination location is set here. Its id, pool id,
            // type and name are added in the second destination-location block further down; the
            // keys differ, so the order of the two blocks does not matter to Add.
            if (destinationBackupLocation != null)
            {
                switch (destinationBackupLocation.LocationType)
                {
                    case LocationType.LocalDisk:
                    {
                        LocalBackupLocation? localBackupLocation = (LocalBackupLocation)destinationBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            localBackupLocation + ((localBackupLocation.ConnectedToHost != null) ? $" on {localBackupLocation.ConnectedToHost.HostName}" : string.Empty));
                        break;
                    }
                    case LocationType.NetworkLocation:
                    {
                        NetworkBackupLocation? networkBackupLocation = (NetworkBackupLocation)destinationBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            networkBackupLocation.ToString());
                        break;
                    }
                    case LocationType.ServerLocation:
                    {
                        ServerBackupLocation? serverBackupLocation = (ServerBackupLocation)destinationBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            serverBackupLocation.ToString());
                        break;
                    }
                    case LocationType.CloudLocation:
                    {
                        CloudBackupLocation? cloudBackupLocation = (CloudBackupLocation)destinationBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            cloudBackupLocation.ToString());
                        break;
                    }
                    case LocationType.AmazonS3Location:
                    {
                        S3BackupLocation? amazonS3BackupLocation = (S3BackupLocation)destinationBackupLocation;
                        batchInserts.Add(
                            Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            amazonS3BackupLocation.ToString());
                        break;
                    }
                }
            }
            // The source host's type is stored as an int. ArchivedJob and ToOperationHistory parse
            // it back into their own HostType enums, and the CBT block near the end of this method
            // also checks it.
            if (sourceHost != null)
            {
                batchInserts.Add(Schema.ArchivedJob.SourceHostType.Name, (int)sourceHost.HostType);
                batchInserts.Add(Schema.ArchivedJob.SourceHostName.Name, sourceHost.HostName);
                batchInserts.Add(Schema.ArchivedJob.SourceHostLabel.Name, sourceHost.HostLabel);
                batchInserts.Add(Schema.ArchivedJob.SourceHostAddress.Name, sourceHost.HostAddress);
            }
            // A destination host whose ID is null, empty or whitespace is treated as absent. None
            // of its columns are added, and DestinationHostId keeps the empty string from the
            // initializer.
            if (destinationHost != null && !string.IsNullOrWhiteSpace(destinationHost.ID))
            {
                batchInserts.Add(Schema.ArchivedJob.DestinationHostType.Name, (int)destinationHost.HostType);
                batchInserts.Add(Schema.ArchivedJob.DestinationHostName.Name, destinationHost.HostName);
                batchInserts.Add(Schema.ArchivedJob.DestinationHostLabel.Name, destinationHost.HostLabel);
                batchInserts.Add(Schema.ArchivedJob.DestinationHostAddress.Name, destinationHost.HostAddress);
                // The key already exists from the initializer, so the indexer is used to overwrite
                // it; Add would throw ArgumentException here.
                batchInserts[Schema.ArchivedJob.DestinationHostId.Name] = destinationHost.ID;
            }
            // Destination VM columns are added only when a VM object is passed. The source VM
            // columns, by contrast, come from the job itself and are always written.
            if (destinationVirtualMachine != null)
            {
                batchInserts.Add(Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name, destinationVirtualMachine.VirtualMachineSystemId);
                batchInserts.Add(Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, destinationVirtualMachine.ID);
                batchInserts.Add(Schema.ArchivedJob.DestinationVmName.Name, destinationVirtualMachine.VirtualMachineName);
            }
            // Paired with the earlier destination Details block. The pool id, id, type and
            // description are taken straight from the location object with no per-type handling.
            if (destinationBackupLocation != null)
            {
                batchInserts.Add(Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, destinationBackupLocation.BackupLocationPoolId);
                batchInserts.Add(Schema.ArchivedJob.DestinationBackupLocationId.Name, destinationBackupLocation.ID);
                batchInserts.Add(Schema.ArchivedJob.DestinationBackupLocationType.Name, (int)destinationBackupLocation.LocationType);
                batchInserts.Add(Schema.ArchivedJob.DestinationBackupLocationName.Name, destinationBackupLocation.Description);
            }
            // Everything that describes the run's outcome is written only when the job has an
            // OperationResult. The started and ended times get the same UTC conversion, zone id
            // and base offset as the scheduled time, and their keys are added with null values
            // when a time is missing.
            if (job.OperationResult != null)
            {
                if (job.OperationResult.TimeStarted.HasValue)
                {
                    timeStarted = job.OperationResult.TimeStarted.Value.ToUniversalTime();
                    timeStartedTz = TimeZoneInfo.Local.Id;
                    timeStartedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
                }
                if (job.OperationResult.TimeEnded.HasValue)
                {
                    timeEnded = job.OperationResult.TimeEnded.Value.ToUniversalTime();
                    timeEndedTz = TimeZoneInfo.Local.Id;
                    timeEndedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
                }
                // The numeric and flag results are copied unchanged. MapBaseOperationResult reads
                // these same columns back, with long for the sizes, durations and count, and bool
                // for the flags.
                batchInserts.Add(Schema.ArchivedJob.FirstBackup.Name, job.OperationResult.FirstBackup);
                batchInserts.Add(Schema.ArchivedJob.TimeStarted.Name, timeStarted);
                batchInserts.Add(Schema.ArchivedJob.TimeStartedTz.Name, timeStartedTz);
                batchInserts.Add(Schema.ArchivedJob.TimeStartedOffset.Name, timeStartedOffset);
                batchInserts.Add(Schema.ArchivedJob.TimeEnded.Name, timeEnded);
                batchInserts.Add(Schema.ArchivedJob.TimeEndedTz.Name, timeEndedTz);
                batchInserts.Add(Schema.ArchivedJob.TimeEndedOffset.Name, timeEndedOffset);
                batchInserts.Add(Schema.ArchivedJob.ActiveDuration.Name, job.OperationResult.ActiveDuration);
                batchInserts.Add(Schema.ArchivedJob.TotalDuration.Name, job.OperationResult.TotalDuration);
                batchInserts.Add(Schema.ArchivedJob.JobResult.Name, (int)job.OperationResult.JobResult);
                batchInserts.Add(Schema.ArchivedJob.OriginalSizeProcessed.Name, job.OperationResult.OriginalSizeProcessed);
                batchInserts.Add(Schema.ArchivedJob.TreatedSizeProcessed.Name, job.OperationResult.TreatedSizeProcessed);
                batchInserts.Add(Schema.ArchivedJob.FilesProcessedCount.Name, job.OperationResult.FilesProcessedCount);
                // The error briefs are stored as JSON written by JsonSerializer. The read methods
                // deserialize this column with the same serializer type into a List, so changing
                // the serializer on one side alone would break reading.
                batchInserts.Add(Schema.ArchivedJob.JsonErrors.Name, new Base.Utilities.DataSerializers.JsonSerializer().Serialize<IEnumerable<Contracts.Data.Messages.ErrorMessageBrief>>(job.OperationResult.TopLevelErrorMessageBriefs, false));
                batchInserts.Add(Schema.ArchivedJob.TotalSize.Name, job.OperationResult.TotalSize);
                batchInserts.Add(Schema.ArchivedJob.HasWarnings.Name, job.OperationResult.HasWarnings);
                batchInserts.Add(Schema.ArchivedJob.TotalVmSourceSize.Name, job.OperationResult.TotalVmSourceSize);
                batchInserts.Add(Schema.ArchivedJob.TotalLatestSize.Name, job.OperationResult.TotalLatestSize);
                batchInserts.Add(Schema.ArchivedJob.UncompressedWrittenData.Name, job.OperationResult.UncompressedWrittenData);
                batchInserts.Add(Schema.ArchivedJob.MigratedToV7.Name, job.OperationResult.MigratedToV7);

                // The realm is written as a string only when it is not Guid.Empty and an operation
                // result exists. Otherwise the column is left out, and reading parses it back into
                // a Guid.
                if (realmId != Guid.Empty)
                    batchInserts.Add(Schema.ArchivedJob.RealmId.Name, realmId.ToString());
            }
            // Backup results add their CDP backup type, replication result and replication flags
            // (as an int), then the serialized verification results. Because these keys are added
            // here first, the ContainsKey checks in the CBT block find them already present.
            if (job.OperationResult is BackupOperationResult)
            {
                batchInserts.Add(Schema.ArchivedJob.BackupType.Name, ((BackupOperationResult)job.OperationResult).BackupType);
                batchInserts.Add(Schema.ArchivedJob.ReplicationResult.Name, ((BackupOperationResult)job.OperationResult).ReplicationResult);
                batchInserts.Add(Schema.ArchivedJob.ReplicationResponseFlags.Name, (int)((BackupOperationResult)job.OperationResult).ReplicationResponseFlags);
                HandleDataVerifactionResult(batchInserts, ((BackupOperationResult)job.OperationResult).DataVerificationResults);
            }
            // Retention results contribute only verification data beyond the base fields. This
            // matches the Retention branch of ArchivedJob(DataRow), which reads back only that
            // JSON column.
            if (job.OperationResult is RetentionOperationResult)
            {
                //This is nullable so could very well be a non valid value
                HandleDataVerifactionResult(batchInserts, ((RetentionOperationResult)job.OperationResult).DataVerificationResults);
            }
            // Offsite copy results are handled like retention results. Only the
            // DataVerificationResults column is added beyond the base fields.
            if (job.OperationResult is OffsiteCopyOperationResult)
            {
                //This is nullable so could very well be a non valid value
                HandleDataVerifactionResult(batchInserts, ((OffsiteCopyOperationResult)job.OperationResult).DataVerificationResults);
            }
            // A data verification run stores its own verification results in the same column as
            // the other result types. The read side turns them back into a
            // DataVerificationOperationResult when OperationType is DataVerification.
            if (job.OperationResult is DataVerificationOperationResult)
            {
                //This is nullable so could very well be a non valid value
                HandleDataVerifactionResult(batchInserts, ((DataVerificationOperationResult)job.OperationResult).DataVerificationResults);
            }
            // CBT status is recorded only when all three conditions hold: the source host is a
            // Windows Server, the result is a backup result, and the job succeeded. A failed
            // backup or any other host type leaves both CBT columns out of the row.
            if (sourceHost != null && sourceHost.HostType == HostType.WindowsServer &&
                job.OperationResult is BackupOperationResult
                && job.OperationResult.JobResult == BaseResult.Succeeded)
            {
                BackupOperationResult? backupOperationResult = (BackupOperationResult)job.OperationResult;
                batchInserts.Add(Schema.ArchivedJob.CbtBackupStatus.Name, backupOperationResult.CbtBackupStatus);
                batchInserts.Add(Schema.ArchivedJob.CbtValidationStatus.Name, backupOperationResult.CbtValidationStatus);
                // These checks keep Add from throwing when the backup columns were already added
                // by the backup block above. A key is added here only if it is still missing.
                if (!batchInserts.ContainsKey(Schema.ArchivedJob.BackupType.Name))
                {
                    batchInserts.Add(Schema.ArchivedJob.BackupType.Name, backupOperationResult.BackupType);
                }
                if (!batchInserts.ContainsKey(Schema.ArchivedJob.ReplicationResult.Name))
                {
                    batchInserts.Add(Schema.ArchivedJob.ReplicationResult.Name, backupOperationResult.ReplicationResult);
                }
                if (!batchInserts.ContainsKey(Schema.ArchivedJob.ReplicationResponseFlags.Name))
                {
                    batchInserts.Add(Schema.ArchivedJob.ReplicationResponseFlags.Name, (int)backupOperationResult.ReplicationResponseFlags);
                }
            }
            return batchInserts;
        }

        /// <summary>
        /// Adds the serialized verification results to the insert values, or adds nothing when
        /// there are none. Before serializing, it sets to null the credential property of the
        /// location reached through dataVerificationResults.BackupLocation, so the stored JSON
        /// holds no credentials. That is SharedAsCredentials for a local disk and Credential for
        /// the network, server, cloud and S3 types.
        /// </summary>
        private static void HandleDataVerifactionResult(Dictionary<string, object> inserts, DataVerificationResults? dataVerificationResults)
        {
            // With no verification results, the DataVerificationResults key is never added. The
            // read side then finds an empty value and leaves the result's property unset.
            if (dataVerificationResults == null)
            {
                return;
            }
            BackupLocation backupLocation = dataVerificationResults.BackupLocation;
            // Each case casts to the class that matches the location type, so a mismatched object
            // throws InvalidCastException. A type not listed falls to the default case and is
            // serialized with whatever credential data it holds.
            switch (dataVerificationResults.BackupLocation.LocationType)
            {
                case LocationType.LocalDisk:
                    //remove the share password
                    ((LocalBackupLocation)backupLocation).SharedAsCredentials = null;
                    break;

                case LocationType.NetworkLocation:
                    //Remove the username and password
                    ((NetworkBackupLocation)backupLocation).Credential = null;
                    break;

                case LocationType.ServerLocation:
                    //Remove the username and password
                    ((ServerBackupLocation)backupLocation).Credential = null;
                    break;

                case LocationType.CloudLocation:
                    //Remove the username and password
                    ((CloudBackupLocation)backupLocation).Credential = null;
                    break;

                case LocationType.AmazonS3Location:
                    //Remove the username and password
                    ((S3BackupLocation)backupLocation).Credential = null;
                    break;

                default:
                    break;
            }
            // The JSON is written with NewtonJsonSerializer, not the JsonSerializer used for the
            // error briefs. The read branches deserialize this column with NewtonJsonSerializer as
            // well, and the two must stay in step.
            inserts.Add(Schema.ArchivedJob.DataVerificationResults.Name, new Base.Utilities.DataSerializers.NewtonJsonSerializer().Serialize<DataVerificationResults>(dataVerificationResults, false));
        }

        /// <summary>
        /// Fills the base fields shared by every result type from one row, so every branch of
        /// ArchivedJob(DataRow) reads them the same way. The times are passed in already converted
        /// rather than read here. Throughout this file, the last argument to ParseDataRowMember is
        /// true for every enum-typed column and false for string, bool, int, long, Guid and
        /// DateTime columns.
        /// </summary>
        private static void MapBaseOperationResult(BaseOperationResult operationResult, DataRow row, IDatabase database, DateTime? timeStarted, DateTime? timeStartedUtc, DateTime? timeEnded)
        {
            operationResult.FirstBackup = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.FirstBackup.Name, false);
            operationResult.TimeStarted = timeStarted;
            operationResult.TimeStartedUtc = timeStartedUtc;
            operationResult.TimeEnded = timeEnded;
            operationResult.ActiveDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.ActiveDuration.Name, false);
            operationResult.TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false);
            operationResult.JobResult = database.ParseDataRowMember<BaseResult>(row, Schema.ArchivedJob.JobResult.Name, true);
            operationResult.OriginalSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false);
            operationResult.TreatedSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false);
            operationResult.FilesProcessedCount = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.FilesProcessedCount.Name, false);
            // Reverses the JSON written from TopLevelErrorMessageBriefs on the write side, using
            // the same JsonSerializer type. The result is always a List, whatever enumerable type
            // was written.
            operationResult.TopLevelErrorMessageBriefs = new Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<Contracts.Data.Messages.ErrorMessageBrief>>(database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JsonErrors.Name, false));
            operationResult.TotalSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalSize.Name, false);
            operationResult.HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false);
            // SplaLicense and LicenseKey are read back onto the operation result. The write side
            // stores them as job-level columns taken from that same result.
            operationResult.SplaLicense = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.SplaLicense.Name, false);
            operationResult.LicenseKey = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.LicenseKey.Name, false);
            operationResult.TotalVmSourceSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalVmSourceSize.Name, false);
            operationResult.TotalLatestSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalLatestSize.Name, false);
            operationResult.UncompressedWrittenData = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.UncompressedWrittenData.Name, false);
            operationResult.MigratedToV7 = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.MigratedToV7.Name, false);
        }
        /// <summary>
        /// Rebuilds a full ArchivedJob from one row. It restores the three timestamps as UTC, fills
        /// in zone and offset defaults, maps every column onto the job, and then creates the result
        /// object whose concrete type matches JobType.OperationType. Only the Backup branch reads
        /// the backup-specific columns.
        /// </summary>
        public static ArchivedJob ArchivedJob(DataRow row, IDatabase database)
        {
            DateTime? timeScheduled = null;
            string? timeScheduledTz = null;
            int? timeScheduledOffset = null;
            DateTime? timeStarted = null;
            DateTime? timeStartedUtc = null;
            string? timeStartedTz = null;
            int? timeStartedOffset = null;
            DateTime? timeEnded = null;
            string? timeEndedTz = null;
            int? timeEndedOffset = null;
            // SpecifyKind only marks the stored value as UTC and does not shift the clock. A
            // stored 07:00 comes back as 07:00 UTC, matching the ToUniversalTime conversion used
            // when writing.
            DateTime? timeScheduledInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeScheduled.Name, false);
            if (timeScheduledInDb.HasValue)
            {
                timeScheduled = DateTime.SpecifyKind(timeScheduledInDb.Value, DateTimeKind.Utc);
            }
            if (timeScheduled.HasValue)
            {
                string? timeScheduledTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeScheduledTz.Name, false);
                // An empty or missing zone column falls back to the zone of the machine doing the
                // read, not the one that wrote the row.
                timeScheduledTz = (!string.IsNullOrEmpty(timeScheduledTzDb)) ? timeScheduledTzDb : TimeZoneInfo.Local.Id;
                // The DBNull test runs first because the cell value is passed straight to the
                // object overload of ParseDataRowMember. On DBNull, the current machine's base
                // offset is used: a row with a null offset read on a UTC+03:00 machine reports
                // 180.
                timeScheduledOffset = row[Schema.ArchivedJob.TimeScheduledOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeScheduledOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            // Two copies are kept. timeStarted is marked as UTC, while timeStartedUtc keeps the
            // value exactly as parsed, with whatever Kind the parser returned. Both are handed to
            // MapBaseOperationResult.
            DateTime? timeStartedInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (timeStartedInDb.HasValue)
            {
                timeStarted = DateTime.SpecifyKind(timeStartedInDb.Value, DateTimeKind.Utc);
                timeStartedUtc = timeStartedInDb.Value;
            }
            if (timeStarted.HasValue)
            {
                string? timeStartedTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeStartedTz.Name, false);
                timeStartedTz = (!string.IsNullOrEmpty(timeStartedTzDb)) ? timeStartedTzDb : TimeZoneInfo.Local.Id;
                timeStartedOffset = row[Schema.ArchivedJob.TimeStartedOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeStartedOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            // The end time gets its UTC kind, zone and offset in a single block. The result is the
            // same as the two-step handling used for the scheduled and started times.
            DateTime? timeEndedInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeEnded.Name, false);
            if (timeEndedInDb.HasValue)
            {
                timeEnded = DateTime.SpecifyKind(timeEndedInDb.Value, DateTimeKind.Utc);
                string? timeEndedTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeEndedTz.Name, false);
                timeEndedTz = (!string.IsNullOrEmpty(timeEndedTzDb)) ? timeEndedTzDb : TimeZoneInfo.Local.Id;
                timeEndedOffset = row[Schema.ArchivedJob.TimeEndedOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeEndedOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }

            // Deleted is read as an int, so any non-zero value becomes true. OperationTime is
            // default(DateTime), which is DateTime.MinValue, when the row has no start time.
            // CbtBackupStatus and CbtValidationStatus are set on the job for every host type here,
            // while the Backup branch below sets them on the result only for Windows Server
            // sources.
            ArchivedJob? archivedJob = new ArchivedJob
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                JobGroupId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobGroupId.Name, false),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ClusterId.Name, false),
                SourceBackupLocationId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationId.Name, false), //this can be empty if user simply updated job
                SourceBackupLocationType = database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.SourceBackupLocationType.Name, true),
                SourceBackupLocationName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                SourceBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                DestinationBackupLocationPoolId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, false),
                DestinationBackupLocationId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationId.Name, false), //this can be empty if user simply updated job
                DestinationBackupLocationType = database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.DestinationBackupLocationType.Name, true),
                DestinationBackupLocationName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationName.Name, false),
                DestinationBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationDetails.Name, false),
                SourceHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostId.Name, false),
                SourceHostType = database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                SourceHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostName.Name, false),
                SourceHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                SourceHostAddress = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostAddress.Name, false),
                DestinationHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostId.Name, false),
                DestinationHostType = database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.DestinationHostType.Name, true),
                DestinationHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostName.Name, false),
                DestinationHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostLabel.Name, false),
                DestinationHostAddress = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostAddress.Name, false),
                SourceVirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineDbId.Name, false),
                SourceVirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, false),
                SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                DestinationVirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, false),
                DestinationVirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name, false),
                DestinationVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name, false),
                Deleted = Convert.ToBoolean(database.ParseDataRowMember<int>(row, Schema.ArchivedJob.Deleted.Name, false)),
                UserId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserId.Name, false), //this can be empty if user simply updated job
                UserName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserName.Name, false), //this can be empty if user simply updated job
                TimeStartedTz = timeStartedTz,
                TimeStartedOffset = timeStartedOffset,
                TimeEndedTz = timeEndedTz,
                TimeEndedOffset = timeEndedOffset,
                CbtBackupStatus = database.ParseDataRowMember<Contracts.Data.BackupData.BackupCbtStatus>(row, Schema.ArchivedJob.CbtBackupStatus.Name, true),
                CbtValidationStatus = database.ParseDataRowMember<Contracts.Data.CBT.ValidationStatus>(row, Schema.ArchivedJob.CbtValidationStatus.Name, true),
                JobType = new JobType
                {
                    OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name, true),
                    SubOperationType = database.ParseDataRowMember<JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name, true)
                }
                ,
                TriggerType = database.ParseDataRowMember<TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                ScheduledTime = timeScheduled,
                ScheduledTimeTz = timeScheduledTz,
                ScheduledTimeOffset = timeScheduledOffset,
                RealmId = database.ParseDataRowMember<Guid>(row, Schema.ArchivedJob.RealmId.Name, false),
                OperationTime = timeStarted.GetValueOrDefault()
            };
            // This dispatch mirrors the `is` checks in ArchivedJobValues. Backup, Retention,
            // OffsiteCopy and DataVerification get their own result classes, and every other
            // operation type gets a plain BaseOperationResult with no verification data.
            if (archivedJob.JobType.OperationType == JobOperationType.Backup)
            {
                BackupOperationResult backupOperationResult = new BackupOperationResult();
                MapBaseOperationResult(backupOperationResult, row, database, timeStarted, timeStartedUtc, timeEnded);
                backupOperationResult.BackupType = database.ParseDataRowMember<Contracts.Data.Cdp.CdpBackupType>(row, Schema.ArchivedJob.BackupType.Name, true);
                backupOperationResult.ReplicationResult = database.ParseDataRowMember<BaseResult>(row, Schema.ArchivedJob.JobResult.Name, true);
                backupOperationResult.ReplicationResponseFlags = database.ParseDataRowMember<Contracts.Data.Replication.ReplicationResponseFlags>(row, Schema.ArchivedJob.ReplicationResponseFlags.Name, true);
                // The verification JSON is deserialized only when the column holds non-whitespace
                // text. Otherwise DataVerificationResults keeps whatever value a new
                // BackupOperationResult starts with.
                string? dataVerificationResults = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DataVerificationResults.Name, false);
                if (!string.IsNullOrWhiteSpace(dataVerificationResults))
                {
                    backupOperationResult.DataVerificationResults = new Base.Utilities.DataSerializers.NewtonJsonSerializer().Deserialize<DataVerificationResults>(dataVerificationResults);
                }
                // The CBT columns are read onto the result only for Windows Server sources,
                // matching the condition used when they are written. Any exception while reading
                // them is ignored, so the result keeps its default CBT values and the rest of the
                // job is still returned.
                try
                {
                    if (archivedJob.SourceHostType == HostType.WindowsServer)
                    {
                        backupOperationResult.CbtBackupStatus = database.ParseDataRowMember<Contracts.Data.BackupData.BackupCbtStatus>(row, Schema.ArchivedJob.CbtBackupStatus.Name, true);
                        backupOperationResult.CbtValidationStatus = database.ParseDataRowMember<Contracts.Data.CBT.ValidationStatus>(row, Schema.ArchivedJob.CbtValidationStatus.Name, true);
                    }
                }
                catch { }
                archivedJob.OperationResult = backupOperationResult;
            }
            else if (archivedJob.JobType.OperationType == JobOperationType.Retention)
            {
                // Retention results get the base fields plus the verification JSON, if the column
                // holds any.
                RetentionOperationResult retentionOperationResult = new RetentionOperationResult();
                MapBaseOperationResult(retentionOperationResult, row, database, timeStarted, timeStartedUtc, timeEnded);
                string? dataVerificationResults = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DataVerificationResults.Name, false);
                if (!string.IsNullOrWhiteSpace(dataVerificationResults))
                {
                    retentionOperationResult.DataVerificationResults = new Base.Utilities.DataSerializers.NewtonJsonSerializer().Deserialize<DataVerificationResults>(dataVerificationResults);
                }
                archivedJob.OperationResult = retentionOperationResult;
            }
            else if (archivedJob.JobType.OperationType == JobOperationType.OffsiteCopy)
            {
                // Offsite copy results are rebuilt like retention results, with the base fields
                // plus optional verification JSON.
                OffsiteCopyOperationResult offsiteCopyResult = new OffsiteCopyOperationResult();
                MapBaseOperationResult(offsiteCopyResult, row, database, timeStarted, timeStartedUtc, timeEnded);
                string? dataVerificationResults = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DataVerificationResults.Name, false);
                if (!string.IsNullOrWhiteSpace(dataVerificationResults))
                {
                    offsiteCopyResult.DataVerificationResults = new Base.Utilities.DataSerializers.NewtonJsonSerializer().Deserialize<DataVerificationResults>(dataVerificationResults);
                }
                archivedJob.OperationResult = offsiteCopyResult;
            }
            else if (archivedJob.JobType.OperationType == JobOperationType.DataVerification)
            {
                // Data verification runs are rebuilt with the base fields plus their own
                // verification results, if the column holds any.
                DataVerificationOperationResult dataVerificationResult = new DataVerificationOperationResult();
                MapBaseOperationResult(dataVerificationResult, row, database, timeStarted, timeStartedUtc, timeEnded);
                string? dataVerificationResults = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DataVerificationResults.Name, false);
                if (!string.IsNullOrWhiteSpace(dataVerificationResults))
                {
                    dataVerificationResult.DataVerificationResults = new Base.Utilities.DataSerializers.NewtonJsonSerializer().Deserialize<DataVerificationResults>(dataVerificationResults);
                }
                archivedJob.OperationResult = dataVerificationResult;
            }
            else
            {
                // Any other operation type gets only the base fields. Any verification JSON in the
                // row is not read for these types.
                BaseOperationResult opResult = new BaseOperationResult();
                MapBaseOperationResult(opResult, row, database, timeStarted, timeStartedUtc, timeEnded);
                archivedJob.OperationResult = opResult;
            }
            return archivedJob;
        }
        /// <summary>
        /// An extension on DataRow that builds the lighter OperationHistory DTO used for history
        /// lists. It reads only the columns the DTO holds and parses the enum columns into the
        /// WelleRix enum types from the same stored ints. Unlike ArchivedJob(DataRow), it converts
        /// the start time to local time instead of marking it as UTC.
        /// </summary>
        public static OperationHistory ToOperationHistory(this DataRow row, IDatabase database)
        {
            DateTime? timeStarted = null;
            string? timeStartedTz = null;
            int? timeStartedOffset = null;
            DateTime? timeStartedInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (timeStartedInDb.HasValue)
            {
                // ToLocalTime treats a value whose Kind is Utc or Unspecified as UTC. A stored
                // 12:00 read on a UTC+02:00 machine becomes 14:00 local; a value already marked
                // Local is returned unchanged.
                timeStarted = timeStartedInDb.Value.ToLocalTime();
            }
            if (timeStarted.HasValue)
            {
                string? timeStartedTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeStartedTz.Name, false);
                // The zone and offset fall back to the reading machine's zone when the columns are
                // empty, in the same way as in ArchivedJob(DataRow). They are set only when a
                // start time exists.
                timeStartedTz = !string.IsNullOrEmpty(timeStartedTzDb) ? timeStartedTzDb : TimeZoneInfo.Local.Id;
                timeStartedOffset = row[Schema.ArchivedJob.TimeStartedOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeStartedOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            // Deleted is parsed directly as bool here, while the ArchivedJob readers parse it as
            // an int and convert it. OperationTime is DateTime.MinValue when no start time was
            // stored.
            return new OperationHistory
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                JobResult = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.OperationResult>(row, Schema.ArchivedJob.JobResult.Name, true),
                HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false),
                SourceHostType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                SourceHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                JobOperationType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name, true),
                JobSubOperationType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name, true),
                TimeStartedTz = timeStartedTz,
                TimeStartedOffset = timeStartedOffset,
                Deleted = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.Deleted.Name, false),
                SourceBackupLocationName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                SourceBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                DestinationBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationDetails.Name, false),
                DestinationVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name, false),
                DestinationHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostLabel.Name, false),
                TriggerType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                OperationTime = timeStarted.GetValueOrDefault(),
                TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false),
                TreatedSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false),
                OriginalSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false)
            };
        }
        /// <summary>
        /// Builds an ArchivedJob from a row with all three timestamps converted to local time, not
        /// marked as UTC. Its OperationResult is always a plain BaseOperationResult, whatever the
        /// operation type, so backup, verification and CBT result fields, MigratedToV7,
        /// TimeStartedUtc and RealmId are not filled in.
        /// </summary>
        public static Contracts.Data.Jobs.ArchivedJob ToOperationHistoryProper(this DataRow row, IDatabase database)
        {
            DateTime? timeScheduled = null;
            string? timeScheduledTz = null;
            int? timeScheduledOffset = null;
            DateTime? timeStarted = null;
            string? timeStartedTz = null;
            int? timeStartedOffset = null;
            DateTime? timeEnded = null;
            string? timeEndedTz = null;
            int? timeEndedOffset = null;
            DateTime? timeScheduledInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeScheduled.Name, false);
            if (timeScheduledInDb.HasValue)
            {
                // ToLocalTime treats an Unspecified or Utc value as UTC. The scheduled, started
                // and ended values therefore hold the reading machine's local time, unlike the
                // UTC-kind values ArchivedJob(DataRow) returns.
                timeScheduled = timeScheduledInDb.Value.ToLocalTime();
            }
            if (timeScheduled.HasValue)
            {
                string? timeScheduledTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeScheduledTz.Name, false);
                timeScheduledTz = !string.IsNullOrEmpty(timeScheduledTzDb) ? timeScheduledTzDb : TimeZoneInfo.Local.Id;
                timeScheduledOffset = row[Schema.ArchivedJob.TimeScheduledOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeScheduledOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            DateTime? timeStartedInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (timeStartedInDb.HasValue)
            {
                timeStarted = timeStartedInDb.Value.ToLocalTime();
            }
            if (timeStarted.HasValue)
            {
                string? timeStartedTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeStartedTz.Name, false);
                timeStartedTz = !string.IsNullOrEmpty(timeStartedTzDb) ? timeStartedTzDb : TimeZoneInfo.Local.Id;
                // The offset is read only when a start time exists. A DBNull cell falls back to
                // the current machine's base offset, in minutes.
                timeStartedOffset = row[Schema.ArchivedJob.TimeStartedOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeStartedOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }
            DateTime? timeEndedInDb = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeEnded.Name, false);
            if (timeEndedInDb.HasValue)
            {
                timeEnded = timeEndedInDb.Value.ToLocalTime();
            }
            // The end zone and offset are filled only after the end time has been converted. An
            // empty zone column falls back to the reading machine's zone id.
            if (timeEnded.HasValue)
            {
                string? timeEndedTzDb = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.TimeEndedTz.Name, false);
                timeEndedTz = !string.IsNullOrEmpty(timeEndedTzDb) ? timeEndedTzDb : TimeZoneInfo.Local.Id;
                timeEndedOffset = row[Schema.ArchivedJob.TimeEndedOffset.Name] != DBNull.Value ? database.ParseDataRowMember<int>(row[Schema.ArchivedJob.TimeEndedOffset.Name], false) : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }

            // The job-level fields match ArchivedJob(DataRow) column for column. The inline result
            // reuses the local-time values for TimeStarted and TimeEnded.
            return new ArchivedJob
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                JobGroupId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobGroupId.Name, false),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ClusterId.Name, false),
                SourceBackupLocationId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationId.Name, false), //this can be empty if user simply updated job
                SourceBackupLocationType = database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.SourceBackupLocationType.Name, true),
                SourceBackupLocationName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                SourceBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                DestinationBackupLocationPoolId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, false),
                DestinationBackupLocationId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationId.Name, false), //this can be empty if user simply updated job
                DestinationBackupLocationType = database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.DestinationBackupLocationType.Name, true),
                DestinationBackupLocationName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationName.Name, false),
                DestinationBackupLocationDetails = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationDetails.Name, false),
                SourceHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostId.Name, false),
                SourceHostType = database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                SourceHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostName.Name, false),
                SourceHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                SourceHostAddress = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostAddress.Name, false),
                DestinationHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostId.Name, false),
                DestinationHostType = database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.DestinationHostType.Name, true),
                DestinationHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostName.Name, false),
                DestinationHostLabel = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostLabel.Name, false),
                DestinationHostAddress = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostAddress.Name, false),
                SourceVirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineDbId.Name, false),
                SourceVirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, false),
                SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                DestinationVirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, false),
                DestinationVirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name, false),
                DestinationVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name, false),
                Deleted = Convert.ToBoolean(database.ParseDataRowMember<int>(row, Schema.ArchivedJob.Deleted.Name, false)),
                UserId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserId.Name, false), //this can be empty if user simply updated job
                UserName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserName.Name, false), //this can be empty if user simply updated job
                TimeStartedTz = timeStartedTz,
                TimeStartedOffset = timeStartedOffset,
                TimeEndedTz = timeEndedTz,
                TimeEndedOffset = timeEndedOffset,
                CbtBackupStatus = database.ParseDataRowMember<Contracts.Data.BackupData.BackupCbtStatus>(row, Schema.ArchivedJob.CbtBackupStatus.Name, true),
                CbtValidationStatus = database.ParseDataRowMember<Contracts.Data.CBT.ValidationStatus>(row, Schema.ArchivedJob.CbtValidationStatus.Name, true),
                JobType = new JobType
                {
                    OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name, true),
                    SubOperationType = database.ParseDataRowMember<JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name, true)
                }
                ,
                TriggerType = database.ParseDataRowMember<TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                ScheduledTime = timeScheduled,
                ScheduledTimeTz = timeScheduledTz,
                ScheduledTimeOffset = timeScheduledOffset,
                OperationTime = timeStarted.GetValueOrDefault(),
                OperationResult = new BaseOperationResult
                {
                    FirstBackup = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.FirstBackup.Name, false),
                    TimeStarted = timeStarted,
                    TimeEnded = timeEnded,
                    ActiveDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.ActiveDuration.Name, false),
                    TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false),
                    JobResult = database.ParseDataRowMember<BaseResult>(row, Schema.ArchivedJob.JobResult.Name, true),
                    OriginalSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false),
                    TreatedSizeProcessed = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false),
                    FilesProcessedCount = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.FilesProcessedCount.Name, false),
                    TopLevelErrorMessageBriefs = new Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<Contracts.Data.Messages.ErrorMessageBrief>>(database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JsonErrors.Name, false)),
                    TotalSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalSize.Name, false),
                    HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false),
                    SplaLicense = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.SplaLicense.Name, false),
                    LicenseKey = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.LicenseKey.Name, false),
                    TotalVmSourceSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalVmSourceSize.Name, false),
                    TotalLatestSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalLatestSize.Name, false),
                    UncompressedWrittenData = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.UncompressedWrittenData.Name, false)
                }
            };
        }

        /// <summary>
        /// Rebuilds one file entry from its row, reading its id, action code and both paths. The
        /// parent key written by ArchivedJobFileValues is not read back onto the JobFile.
        /// </summary>
        public static JobFile ArchivedJobFile(DataRow row, IDatabase database)
        {
            return new JobFile
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.ArchivedJobFileId.Name, false),
                ActionCode = database.ParseDataRowMember<ActionCode>(row, Schema.ArchivedJobFile.ActionCode.Name, true),
                DestinationFilePath = database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.DestinationFilePath.Name, false),
                SourceFilePath = database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.SourceFilePath.Name, false)
            };
        }

        /// <summary>
        /// Creates an archived record from a live Job by copying its identity, type, trigger,
        /// schedule, parameters, result and files. ID is not set here, so the archived job's own id
        /// must be assigned before it is written with ArchivedJobValues.
        /// </summary>
        public static ArchivedJob ArchivedJob(Job job)
        {
            ArchivedJob? archivedJob = new ArchivedJob
            {
                JobId = job.ID,
                SourceHostId = job.HostId,
                SourceVirtualMachineDbId = job.VirtualMachineDbId,
                SourceVirtualMachineSystemId = job.VirtualMachineSystemId,
                SourceVmName = job.VmName,
                JobType = job.JobType,
                TriggerType = job.TriggerType,
                ScheduledTime = job.ScheduledTime,
                OperationParameters = job.OperationParameters,
                OperationResult = job.OperationResult,
                JobFiles = job.JobFiles
            };

            // The zone id and standard offset of the machine doing the conversion are stored only
            // when the job is scheduled. A job in a UTC+01:00 zone gets an offset of 60, even
            // during daylight saving.
            if (archivedJob.ScheduledTime.HasValue)
            {
                archivedJob.ScheduledTimeTz = TimeZoneInfo.Local.Id;
                archivedJob.ScheduledTimeOffset = (Int16)Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }

            return archivedJob;
        }
    }
}
