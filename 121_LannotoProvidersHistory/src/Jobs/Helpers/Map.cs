/*
 * Converts archived job records in both directions between in-memory job objects and the column
 * maps and data rows of the archived job and archived job file tables, using the Schema column
 * names as keys throughout. The values builders produce dictionaries of column name to value for
 * writing: one overload assembles a row from a job plus separately supplied locations, hosts, VM,
 * user and realm, and the other re-serialises a job whose location and host details are already
 * flattened onto it. The row readers do the reverse with IDatabase.ParseDataRowMember, converting
 * stored timestamps to local time and rebuilding an operation result and job type. A further
 * reader produces a reduced OperationHistory view, and a final mapper seeds an ArchivedJob from a
 * live Job. No state is shared between calls.
 */
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using System;
using System.Collections.Generic;
using System.Data;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobFile = Lannoto.Vmb.SharedContracts.Data.Jobs.JobFile;
using ActionCode = Lannoto.Vmb.SharedContracts.Data.Jobs.ActionCode;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;

namespace Lannoto.Providers.History.Jobs.Helpers
{
    /// <summary>
    /// Every member is static and stateless. Writers and readers agree because both sides take
    /// their keys from the same Schema column Name properties, so a column added to one side must
    /// be added to the other for a round trip to keep it.
    /// </summary>
    public static class Map
    {
        /// <summary>
        /// Builds the insert map for one archived job file; the caller supplies both the new row id
        /// and the key of the parent archived job, and only the two paths and the action code are
        /// taken from the JobFile itself.
        /// </summary>
        public static Dictionary<string, object> ArchivedJobFileValues(JobFile jobFile, string archivedJobFileId,
            string archivedJobFk)
        {
            // The action code is stored as its integer value, and ArchivedJobFile reads it back as
            // an ActionCode enum, so enum member values must stay stable for old rows to decode.
            return new Dictionary<string, object>
                {
                    {Schema.ArchivedJobFile.ArchivedJobFileId.Name, archivedJobFileId},
                    {Schema.ArchivedJobFile.ArchivedJobFk.Name, archivedJobFk},
                    {Schema.ArchivedJobFile.SourceFilePath.Name, jobFile.SourceFilePath},
                    {Schema.ArchivedJobFile.DestinationFilePath.Name, jobFile.DestinationFilePath},
                    {Schema.ArchivedJobFile.ActionCode.Name, (int) jobFile.ActionCode}
                };
        }

        /// <summary>
        /// Builds the column map for a new archived job from the job and the context objects
        /// resolved around it. Each of the location, host and VM arguments may be null, and the
        /// columns for a null argument are simply not added to the dictionary. Because
        /// Dictionary.Add throws on a repeated key, every column must be added at most once on any
        /// path through this method.
        /// </summary>
        public static Dictionary<string, object> ArchivedJobValues(ArchivedJob job,
            BackupLocation sourceBackupLocation, HostBase sourceHost, BackupLocation destinationBackupLocation,
            HostBase destinationHost, VirtualMachineBase destinationVirtualMachine, string userId, string userName, Guid realmId)
        {
            // These stay null unless the matching source value exists, so a missing time is
            // written as a null entry rather than a default DateTime.
            DateTime? timeScheduled = null;
            DateTime? timeStarted = null;
            DateTime? timeEnded = null;


            // Scheduled time is normalised to UTC before storing; the row readers apply
            // ToLocalTime when reading it back.
            if (job.ScheduledTime != null)
            {
                timeScheduled = job.ScheduledTime.Value.ToUniversalTime();
            }

            // Columns present for every job. DestinationHostId is always written as an empty
            // string here, whatever destinationHost holds, and Deleted goes through
            // Convert.ToBoolean. Enum fields such as operation type, sub-operation type and
            // trigger type are stored as integers.
            var values = new Dictionary<string, object>
                {
                    {Schema.ArchivedJob.ArchivedJobId.Name, job.ID},
                    {Schema.ArchivedJob.JobId.Name, job.JobId},
                    {Schema.ArchivedJob.JobGroupId.Name, job.JobGroupId},
                    {Schema.ArchivedJob.ClusterId.Name, job.ClusterId},
                    {Schema.ArchivedJob.SourceHostId.Name, job.SourceHostId},
                    {Schema.ArchivedJob.SourceVirtualMachineDbId.Name, job.SourceVirtualMachineDbId},
                    {Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, job.SourceVirtualMachineSystemId},
                    {Schema.ArchivedJob.SourceVmName.Name, job.SourceVmName},
                    {Schema.ArchivedJob.DestinationHostId.Name, string.Empty},
                    {Schema.ArchivedJob.UserId.Name, userId},
                    {Schema.ArchivedJob.UserName.Name, userName},
                    {Schema.ArchivedJob.JobOperationType.Name, (int) job.JobType.OperationType},
                    {Schema.ArchivedJob.JobSubOperationType.Name, (int) job.JobType.SubOperationType},
                    {Schema.ArchivedJob.TriggerType.Name, (int) job.TriggerType},
                    {Schema.ArchivedJob.TimeScheduled.Name, timeScheduled},
                    {Schema.ArchivedJob.Deleted.Name, Convert.ToBoolean(job.Deleted)},
                    {Schema.ArchivedJob.LicenseKey.Name, job.OperationResult.LicenseKey},
                    {Schema.ArchivedJob.SplaLicense.Name, Convert.ToBoolean(job.OperationResult.SplaLicense)}
                };
            // EntityType is nullable on the job; its column is only added when a value exists and
            // is stored as an int.
            if (job.EntityType != null)
            {
                values.Add(Schema.ArchivedJob.EntityType.Name, (int) job.EntityType);
            }

            // Source location identity, type and name; the name is the location's ToString()
            // output, not its Description as used for the destination below.
            if (sourceBackupLocation != null)
            {
                values.Add(Schema.ArchivedJob.SourceBackupLocationId.Name, sourceBackupLocation.ID);
                values.Add(Schema.ArchivedJob.SourceBackupLocationType.Name, (int) sourceBackupLocation.LocationType);
                values.Add(Schema.ArchivedJob.SourceBackupLocationName.Name, sourceBackupLocation.ToString());

                // For a local location the details text adds the connected host, so a location
                // whose string form is "D:\Backups" attached to host "hv01" becomes "D:\Backups on
                // hv01"; without a connected host only the location string is kept. The cast
                // relies on Local-type locations being LocalBackupLocation instances.
                if (sourceBackupLocation.LocationType == LocationType.Local)
                {
                    var local = (LocalBackupLocation) sourceBackupLocation;
                    values.Add(Schema.ArchivedJob.SourceBackupLocationDetails.Name, local + (local.ConnectedToHost != null ? " on " + local.ConnectedToHost.HostName
                        : string.Empty));
                }
                else
                {
                    // Non-local sources use the same ToString() text for both name and details.
                    values.Add(Schema.ArchivedJob.SourceBackupLocationDetails.Name, sourceBackupLocation.ToString());
                }
            }

            // Destination details follow the same local/non-local rule as the source; the
            // destination's id, pool, type and name are added in the later block guarded by the
            // same null check.
            if (destinationBackupLocation != null)
            {
                if(destinationBackupLocation.LocationType == LocationType.Local)
                {
                    var local = (LocalBackupLocation) destinationBackupLocation;
                    values.Add(Schema.ArchivedJob.DestinationBackupLocationDetails.Name, local + (local.ConnectedToHost != null ? " on " + local.ConnectedToHost.HostName
                        : string.Empty));
                }
                else
                {
                    values.Add(Schema.ArchivedJob.DestinationBackupLocationDetails.Name, destinationBackupLocation.ToString());
                }
            }

            // Source host type is written as an int together with its name, label and address; the
            // same host's type is checked again near the end to decide whether CBT columns are
            // written.
            if (sourceHost != null)
            {
                values.Add(Schema.ArchivedJob.SourceHostType.Name, (int) sourceHost.HostType);
                values.Add(Schema.ArchivedJob.SourceHostName.Name, sourceHost.HostName);
                values.Add(Schema.ArchivedJob.SourceHostLabel.Name, sourceHost.HostLabel);
                values.Add(Schema.ArchivedJob.SourceHostAddress.Name, sourceHost.HostAddress);
            }

            // Destination host columns mirror the source host ones, keyed by the destination
            // column names.
            if (destinationHost != null)
            {
                values.Add(Schema.ArchivedJob.DestinationHostType.Name, (int) destinationHost.HostType);
                values.Add(Schema.ArchivedJob.DestinationHostName.Name, destinationHost.HostName);
                values.Add(Schema.ArchivedJob.DestinationHostLabel.Name, destinationHost.HostLabel);
                values.Add(Schema.ArchivedJob.DestinationHostAddress.Name, destinationHost.HostAddress);
            }

            // Both identifiers of the destination VM are written: its system id and its database
            // ID.
            if (destinationVirtualMachine != null)
            {
                values.Add(Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name,
                    destinationVirtualMachine.VirtualMachineSystemId);
                values.Add(Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, destinationVirtualMachine.ID);
                values.Add(Schema.ArchivedJob.DestinationVmName.Name, destinationVirtualMachine.VirtualMachineName);
            }

            // Second destination location block; its name column takes Description, while the
            // details column written earlier took ToString().
            if (destinationBackupLocation != null)
            {
                values.Add(Schema.ArchivedJob.DestinationBackupLocationPoolId.Name,
                    destinationBackupLocation.BackupLocationPoolId);
                values.Add(Schema.ArchivedJob.DestinationBackupLocationId.Name, destinationBackupLocation.ID);
                values.Add(Schema.ArchivedJob.DestinationBackupLocationType.Name,
                    (int) destinationBackupLocation.LocationType);
                values.Add(Schema.ArchivedJob.DestinationBackupLocationName.Name,
                    destinationBackupLocation.Description);
            }

            // Result metrics, durations, size counters, times and the realm are only written when
            // an operation result exists; otherwise those keys are absent from the map.
            if (job.OperationResult != null)
            {
                if (job.OperationResult.TimeStarted != null)
                {
                    // Start and end times are converted to UTC before storing, matching the
                    // scheduled time above.
                    timeStarted = job.OperationResult.TimeStarted.Value.ToUniversalTime();
                }

                if (job.OperationResult.TimeEnded != null)
                {
                    timeEnded = job.OperationResult.TimeEnded.Value.ToUniversalTime();
                }

                values.Add(Schema.ArchivedJob.FirstBackup.Name, job.OperationResult.FirstBackup);
                values.Add(Schema.ArchivedJob.TimeStarted.Name, timeStarted);
                values.Add(Schema.ArchivedJob.TimeEnded.Name, timeEnded);
                // ImmutableExpiryDate comes from the job itself but is only written inside this
                // block, so a job without a result has no expiry column in the map.
                values.Add(Schema.ArchivedJob.ImmutableExpiryDate.Name, job.ImmutableExpiryDate);

                values.Add(Schema.ArchivedJob.ActiveDuration.Name, job.OperationResult.ActiveDuration);
                values.Add(Schema.ArchivedJob.TotalDuration.Name, job.OperationResult.TotalDuration);
                values.Add(Schema.ArchivedJob.JobResult.Name, (int) job.OperationResult.JobResult);
                values.Add(Schema.ArchivedJob.OriginalSizeProcessed.Name, job.OperationResult.OriginalSizeProcessed);
                values.Add(Schema.ArchivedJob.TreatedSizeProcessed.Name, job.OperationResult.TreatedSizeProcessed);
                values.Add(Schema.ArchivedJob.FilesProcessedCount.Name, job.OperationResult.FilesProcessedCount);
                // The error briefs are stored as a JSON string; the readers deserialize the same
                // column back into a List of ErrorMessageBrief with the same serializer type.
                values.Add(Schema.ArchivedJob.JsonErrors.Name,
                    new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Serialize(
                        job.OperationResult.TopLevelErrorMessageBriefs, false));
                values.Add(Schema.ArchivedJob.TotalSize.Name, job.OperationResult.TotalSize);
                values.Add(Schema.ArchivedJob.HasWarnings.Name, job.OperationResult.HasWarnings);

                values.Add(Schema.ArchivedJob.TotalVmSourceSize.Name, job.OperationResult.TotalVmSourceSize);
                values.Add(Schema.ArchivedJob.TotalLatestSize.Name, job.OperationResult.TotalLatestSize);
                values.Add(Schema.ArchivedJob.UncompressedWrittenData.Name, job.OperationResult.UncompressedWrittenData);
                values.Add(Schema.ArchivedJob.MigratedToV7.Name, job.OperationResult.MigratedToV7);

                // Guid.Empty counts as no realm and leaves the column out; otherwise the realm is
                // stored in its string form, which ParseDataRowMember<Guid> reads back.
                if (realmId != Guid.Empty)
                {
                    values.Add(Schema.ArchivedJob.RealmId.Name, realmId.ToString());
                }
            }
            
            // CBT statuses are written only for a successful backup whose source host is a disk
            // location and whose result is a BackupOperationResult; every other combination leaves
            // both CBT columns out of the map.
            if (sourceHost != null && sourceHost.HostType == HostType.DiskLocation && job.OperationResult is Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults.BackupOperationResult && job.OperationResult.JobResult == Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult.Success)
            {
                // The is-check in the condition guarantees this cast succeeds.
                var br = (Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults.BackupOperationResult)job.OperationResult;
                values.Add(Schema.ArchivedJob.CbtBackupStatus.Name, br.CbtBackupStatus);
                values.Add(Schema.ArchivedJob.CbtValidationStatus.Name, br.CbtValidationStatus);
            }

            // The caller receives only the columns chosen above, so the dictionary's key set
            // differs from job to job.
            return values;
        }

        /// <summary>
        /// Re-serialises an ArchivedJob whose source, destination and host details are already
        /// stored as flat fields, such as one read back by the row readers. Unlike the other
        /// overload it writes every location, host, VM and CBT column unconditionally, takes user
        /// fields from the job, and omits EntityType.
        /// </summary>
        public static Dictionary<string, object> ArchivedJobValues(ArchivedJob job)
        {
            // Only the end time is converted here; scheduled time is written as held, and the
            // start time column is filled from OperationTime as held.
            DateTime? timeEnded = null;

            // Unlike the other overload, this initializer reads OperationResult for many columns,
            // so the job must carry a non-null result. Enum fields are written as integers and
            // DestinationHostId is again always an empty string.
            var values = new Dictionary<string, object>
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
                { Schema.ArchivedJob.UserId.Name, job.UserId },
                { Schema.ArchivedJob.UserName.Name, job.UserName },
                { Schema.ArchivedJob.JobOperationType.Name, (int) job.JobType.OperationType },
                { Schema.ArchivedJob.JobSubOperationType.Name, (int) job.JobType.SubOperationType },
                { Schema.ArchivedJob.TriggerType.Name, (int) job.TriggerType },
                { Schema.ArchivedJob.TimeScheduled.Name, job.ScheduledTime },
                { Schema.ArchivedJob.Deleted.Name, Convert.ToBoolean(job.Deleted) },
                { Schema.ArchivedJob.LicenseKey.Name, job.OperationResult.LicenseKey },
                { Schema.ArchivedJob.SplaLicense.Name, Convert.ToBoolean(job.OperationResult.SplaLicense) },
                { Schema.ArchivedJob.SourceBackupLocationId.Name, job.SourceBackupLocationId },
                { Schema.ArchivedJob.SourceBackupLocationType.Name, (int) job.SourceBackupLocationType },
                { Schema.ArchivedJob.SourceBackupLocationName.Name, job.SourceBackupLocationName },
                { Schema.ArchivedJob.SourceBackupLocationDetails.Name, job.SourceBackupLocationDetails },
                { Schema.ArchivedJob.DestinationBackupLocationDetails.Name, job.DestinationBackupLocationDetails },
                { Schema.ArchivedJob.SourceHostType.Name, (int) job.SourceHostType },
                { Schema.ArchivedJob.SourceHostName.Name, job.SourceHostName },
                { Schema.ArchivedJob.SourceHostLabel.Name, job.SourceHostLabel },
                { Schema.ArchivedJob.SourceHostAddress.Name, job.SourceHostAddress },
                { Schema.ArchivedJob.DestinationHostType.Name, (int) job.DestinationHostType },
                { Schema.ArchivedJob.DestinationHostName.Name, job.DestinationHostName },
                { Schema.ArchivedJob.DestinationHostLabel.Name, job.DestinationHostLabel },
                { Schema.ArchivedJob.DestinationHostAddress.Name, job.DestinationHostAddress },
                { Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name, job.DestinationVirtualMachineSystemId },
                { Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, job.DestinationVirtualMachineDbId },
                { Schema.ArchivedJob.DestinationVmName.Name, job.DestinationVmName },
                { Schema.ArchivedJob.DestinationBackupLocationPoolId.Name, job.DestinationBackupLocationPoolId },
                { Schema.ArchivedJob.DestinationBackupLocationId.Name, job.DestinationBackupLocationId },
                { Schema.ArchivedJob.DestinationBackupLocationType.Name, (int) job.DestinationBackupLocationType },
                { Schema.ArchivedJob.DestinationBackupLocationName.Name, job.DestinationBackupLocationName },
                { Schema.ArchivedJob.ActiveDuration.Name, job.OperationResult.ActiveDuration },
                { Schema.ArchivedJob.TotalDuration.Name, job.OperationResult.TotalDuration },
                { Schema.ArchivedJob.JobResult.Name, (int) job.OperationResult.JobResult },
                { Schema.ArchivedJob.OriginalSizeProcessed.Name, job.OperationResult.OriginalSizeProcessed },
                { Schema.ArchivedJob.TreatedSizeProcessed.Name, job.OperationResult.TreatedSizeProcessed },
                { Schema.ArchivedJob.FilesProcessedCount.Name, job.OperationResult.FilesProcessedCount },
                {
                    Schema.ArchivedJob.JsonErrors.Name, new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Serialize(
                        job.OperationResult.TopLevelErrorMessageBriefs, false)
                },
                { Schema.ArchivedJob.TotalSize.Name, job.OperationResult.TotalSize },
                { Schema.ArchivedJob.HasWarnings.Name, job.OperationResult.HasWarnings },
                { Schema.ArchivedJob.TotalVmSourceSize.Name, job.OperationResult.TotalVmSourceSize },
                { Schema.ArchivedJob.TotalLatestSize.Name, job.OperationResult.TotalLatestSize },
                { Schema.ArchivedJob.UncompressedWrittenData.Name, job.OperationResult.UncompressedWrittenData },
                { Schema.ArchivedJob.MigratedToV7.Name, job.OperationResult.MigratedToV7 },
                { Schema.ArchivedJob.CbtBackupStatus.Name, job.CbtBackupStatus },
                { Schema.ArchivedJob.CbtValidationStatus.Name, job.CbtValidationStatus },
                { Schema.ArchivedJob.FirstBackup.Name, job.OperationResult.FirstBackup },
                { Schema.ArchivedJob.TimeStarted.Name, job.OperationTime }
            };

            // As in the other overload, an empty realm Guid leaves the RealmId column out of the
            // map.
            if (job.RealmId != Guid.Empty)
            {
                values.Add( Schema.ArchivedJob.RealmId.Name, job.RealmId.ToString() );
            }

            // The end time is the only timestamp normalised with ToUniversalTime in this overload;
            // when absent, a null entry is still added under TimeEnded.
            if (job.OperationResult.TimeEnded != null)
            {
                timeEnded = job.OperationResult.TimeEnded.Value.ToUniversalTime();
            }

            values.Add( Schema.ArchivedJob.TimeEnded.Name, timeEnded );
            // ImmutableExpiryDate is always added here, null included, unlike the other overload
            // where it depends on an operation result.
            values.Add( Schema.ArchivedJob.ImmutableExpiryDate.Name, job.ImmutableExpiryDate );

            // The key set is fixed apart from RealmId, which is present only for a non-empty
            // realm.
            return values;
        }

        /// <summary>
        /// Rebuilds a full ArchivedJob from one archived job row. Stored times are turned into
        /// local times, enum columns are parsed back into their types, and the result columns are
        /// packed into a new BaseOperationResult rather than a backup-specific result type.
        /// EntityType is not read here.
        /// </summary>
        public static ArchivedJob ArchivedJob(DataRow row, IDatabase database)
        {
            // Nullable locals keep a missing database time as null instead of DateTime.MinValue.
            DateTime? timeScheduled = null;
            DateTime? timeStarted = null;
            DateTime? timeStartedUtc = null;
            DateTime? timeEnded = null;

            // ToLocalTime treats a DateTime of unspecified kind as UTC, which matches how the
            // values builder stored it with ToUniversalTime.
            var rowTimeScheduled =
                database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeScheduled.Name, false);
            if (rowTimeScheduled != null)
            {
                timeScheduled = rowTimeScheduled.Value.ToLocalTime();
            }

            // The start time is kept twice: as local time for display-style fields, and as read
            // for TimeStartedUtc, so callers needing the stored UTC instant need not convert back.
            var rowTimeStarted = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (rowTimeStarted != null)
            {
                timeStarted = rowTimeStarted.Value.ToLocalTime();
                timeStartedUtc = rowTimeStarted.Value;
            }

            // End time gets the same local conversion as the scheduled and start times.
            var rowTimeEnded = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeEnded.Name, false);
            if (rowTimeEnded != null)
            {
                timeEnded = rowTimeEnded.Value.ToLocalTime();
            }

            // Each property is read through ParseDataRowMember with its schema column name. The
            // last argument is passed as true for the columns parsed into enum types and false for
            // the rest. Deleted is read as an int and turned into a bool, so any nonzero value
            // means true. ImmutableExpiryDate checks the row for DBNull directly before parsing so
            // a null cell yields null. OperationTime falls back to default(DateTime), i.e.
            // DateTime.MinValue, when the start time is missing. RealmId and MigratedToV7 are read
            // here but not by ToOperationHistoryProper.
            var job = new ArchivedJob
                {
                    ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                    JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                    JobGroupId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobGroupId.Name, false),
                    ClusterId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ClusterId.Name, false),
                    SourceBackupLocationId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationId.Name, false),
                    SourceBackupLocationType =
                        database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.SourceBackupLocationType.Name, true),
                    SourceBackupLocationName =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                    SourceBackupLocationDetails =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                    DestinationBackupLocationPoolId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name,
                            false),
                    DestinationBackupLocationId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationId.Name, false),
                    DestinationBackupLocationType =
                        database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.DestinationBackupLocationType.Name,
                            true),
                    DestinationBackupLocationName =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationName.Name, false),
                    DestinationBackupLocationDetails =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                            false),
                    SourceHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostId.Name, false),
                    SourceHostType =
                        database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                    SourceHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostName.Name, false),
                    SourceHostLabel =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                    SourceHostAddress =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostAddress.Name, false),
                    DestinationHostId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostId.Name, false),
                    DestinationHostType =
                        database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.DestinationHostType.Name, true),
                    DestinationHostName =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostName.Name, false),
                    DestinationHostLabel =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostLabel.Name, false),
                    DestinationHostAddress =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostAddress.Name, false),
                    SourceVirtualMachineDbId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineDbId.Name, false),
                    SourceVirtualMachineSystemId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, false),
                    SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                    DestinationVirtualMachineDbId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, false),
                    DestinationVirtualMachineSystemId =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name,
                            false),
                    DestinationVmName =
                        database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name, false),
                    Deleted = Convert.ToBoolean(database.ParseDataRowMember<int>(row, Schema.ArchivedJob.Deleted.Name, false)),
                    UserId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserId.Name, false),
                    UserName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserName.Name, false),
                    ImmutableExpiryDate = row[Schema.ArchivedJob.ImmutableExpiryDate.Name] == DBNull.Value ? null :
                        database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.ImmutableExpiryDate.Name, false),
                    CbtBackupStatus = database.ParseDataRowMember<BackupCbtStatus>(row, Schema.ArchivedJob.CbtBackupStatus.Name, true),
                    CbtValidationStatus = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.CBT.ValidationStatus>(row, Schema.ArchivedJob.CbtValidationStatus.Name, true),
                    JobType = new Lannoto.Vmb.SharedContracts.Data.Jobs.JobType
                    {
                        OperationType =
                            database.ParseDataRowMember<JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name, true),
                        SubOperationType =
                            database.ParseDataRowMember<JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name,
                                true)
                    },
                    TriggerType = database.ParseDataRowMember<TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                    ScheduledTime = timeScheduled,
                    RealmId = database.ParseDataRowMember<Guid>(row, Schema.ArchivedJob.RealmId.Name, false),
                    OperationTime = timeStarted ?? default(DateTime),
                    OperationResult = new Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult
                    {
                        FirstBackup = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.FirstBackup.Name, false),
                        TimeStarted = timeStarted,
                        TimeStartedUtc = timeStartedUtc,
                        TimeEnded = timeEnded,
                        ActiveDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.ActiveDuration.Name, false),
                        TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false),
                        JobResult = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>(row,
                            Schema.ArchivedJob.JobResult.Name, true),
                        OriginalSizeProcessed =
                            database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false),
                        TreatedSizeProcessed =
                            database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false),
                        FilesProcessedCount =
                            database.ParseDataRowMember<long>(row, Schema.ArchivedJob.FilesProcessedCount.Name, false),
                        TopLevelErrorMessageBriefs =
                            new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<ErrorMessageBrief>>(
                                database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JsonErrors.Name, false)),
                        TotalSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalSize.Name, false),
                        HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false),
                        SplaLicense = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.SplaLicense.Name, false),
                        LicenseKey = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.LicenseKey.Name, false),

                        TotalVmSourceSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalVmSourceSize.Name, false),
                        TotalLatestSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalLatestSize.Name, false),
                        UncompressedWrittenData = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.UncompressedWrittenData.Name, false),
                        MigratedToV7 = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.MigratedToV7.Name, false)
                    }
                };

            // The job returned has no JobFiles, OperationParameters or EntityType set; those come
            // from other mappers or stay at their defaults.
            return job;
        }

        /// <summary>
        /// Extension method that projects an archived job row into the lighter OperationHistory
        /// shape, with enums taken from the WelleRix contract types rather than the Vmb ones.
        /// </summary>
        public static OperationHistory ToOperationHistory(this DataRow row, IDatabase database)
        {
            // Despite its name, this local receives the converted start time, and OperationTime
            // below is set from it.
            DateTime? timeScheduled = null;

            // Both timezone fields stay null; nothing in this method assigns them before they are
            // copied into the result.
            string timeStartedTz = null;
            int? timeStartedOffset = null;

            // Reads the TimeStarted column, so OperationTime reflects when the job began and not
            // its schedule; a missing value leaves OperationTime at DateTime.MinValue.
            var rowTimeScheduled =
                database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (rowTimeScheduled != null)
            {
                timeScheduled = rowTimeScheduled.Value.ToLocalTime();
            }

            // Only listing-level fields are mapped; user, CBT, result JSON, realm and most
            // identifiers are not read. Deleted is parsed directly as bool here, while the
            // ArchivedJob readers parse it as int and convert it.
            var operationHistory = new OperationHistory
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                JobResult =
                    database.ParseDataRowMember<OperationResult>(row, Schema.ArchivedJob.JobResult.Name, true),
                HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false),
                SourceHostType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                SourceHostLabel =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                JobOperationType =
                    database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name,
                        true),
                JobSubOperationType =
                    database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name,
                        true),
                TimeStartedTz = timeStartedTz,
                TimeStartedOffset = timeStartedOffset,
                Deleted = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.Deleted.Name, false),
                SourceBackupLocationName =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                SourceBackupLocationDetails =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                DestinationBackupLocationDetails = database.ParseDataRowMember<string>(row,
                    Schema.ArchivedJob.DestinationBackupLocationDetails.Name, false),
                DestinationVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name,
                    false),
                DestinationHostLabel = database.ParseDataRowMember<string>(row,
                    Schema.ArchivedJob.DestinationHostLabel.Name, false),
                TriggerType = database.ParseDataRowMember<WelleRix.Contracts.Dto.Enums.Common.TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                OperationTime = timeScheduled ?? default(DateTime),
                TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false),
                TreatedSizeProcessed =
                    database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false),
                OriginalSizeProcessed =
                    database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false)
            };

            // The returned OperationHistory has ID and JobId from the row, so the full record can
            // be fetched later by id.
            return operationHistory;
        }

        /// <summary>
        /// Extension method that builds an ArchivedJob from a row much like ArchivedJob(DataRow,
        /// IDatabase), but it adds two display adjustments: a VMware VM name prefix and the
        /// EntityType column. It also leaves RealmId, TimeStartedUtc and MigratedToV7 unset.
        /// </summary>
        public static ArchivedJob ToOperationHistoryProper(this DataRow row, IDatabase database)
        {
            // Each of the three times stays null when its column is null and otherwise becomes a
            // local time.
            DateTime? timeScheduled = null;
            DateTime? timeStarted = null;
            DateTime? timeEnded = null;

            // Scheduled, start and end times are converted with ToLocalTime, the inverse of the
            // ToUniversalTime done in the values builders.
            var rowTimeScheduled =
                database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeScheduled.Name, false);
            if (rowTimeScheduled != null)
            {
                timeScheduled = rowTimeScheduled.Value.ToLocalTime();
            }

            // Start time feeds both OperationResult.TimeStarted and OperationTime below; no
            // separate UTC copy is kept in this method.
            var rowTimeStarted = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeStarted.Name, false);
            if (rowTimeStarted != null)
            {
                timeStarted = rowTimeStarted.Value.ToLocalTime();
            }

            // A null end time leaves OperationResult.TimeEnded null.
            var rowTimeEnded = database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.TimeEnded.Name, false);
            if (rowTimeEnded != null)
            {
                timeEnded = rowTimeEnded.Value.ToLocalTime();
            }


            // Field mapping matches ArchivedJob(DataRow, IDatabase) column for column, apart from
            // the fields noted on the method. Deleted is again read as int and converted, and
            // ImmutableExpiryDate again checks DBNull on the row first.
            var archivedJob = new ArchivedJob
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ArchivedJobId.Name, false),
                JobId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobId.Name, false),
                JobGroupId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JobGroupId.Name, false),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.ClusterId.Name, false),
                SourceBackupLocationId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationId.Name, false),
                SourceBackupLocationType =
                    database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.SourceBackupLocationType.Name, true),
                SourceBackupLocationName =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationName.Name, false),
                SourceBackupLocationDetails =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceBackupLocationDetails.Name, false),
                DestinationBackupLocationPoolId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationPoolId.Name,
                        false),
                DestinationBackupLocationId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationId.Name, false),
                DestinationBackupLocationType =
                    database.ParseDataRowMember<LocationType>(row, Schema.ArchivedJob.DestinationBackupLocationType.Name,
                        true),
                DestinationBackupLocationName =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationName.Name, false),
                DestinationBackupLocationDetails =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationBackupLocationDetails.Name,
                        false),
                SourceHostId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostId.Name, false),
                SourceHostType =
                    database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.SourceHostType.Name, true),
                SourceHostName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostName.Name, false),
                SourceHostLabel =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostLabel.Name, false),
                SourceHostAddress =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceHostAddress.Name, false),
                DestinationHostId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostId.Name, false),
                DestinationHostType =
                    database.ParseDataRowMember<HostType>(row, Schema.ArchivedJob.DestinationHostType.Name, true),
                DestinationHostName =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostName.Name, false),
                DestinationHostLabel =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostLabel.Name, false),
                DestinationHostAddress =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationHostAddress.Name, false),
                SourceVirtualMachineDbId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineDbId.Name, false),
                SourceVirtualMachineSystemId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVirtualMachineSystemId.Name, false),
                SourceVmName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.SourceVmName.Name, false),
                DestinationVirtualMachineDbId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineDbId.Name, false),
                DestinationVirtualMachineSystemId =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVirtualMachineSystemId.Name, false),
                DestinationVmName =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJob.DestinationVmName.Name, false),
                Deleted = Convert.ToBoolean(database.ParseDataRowMember<int>(row, Schema.ArchivedJob.Deleted.Name, false)),
                UserId = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserId.Name, false),
                UserName = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.UserName.Name, false),
                ImmutableExpiryDate = row[Schema.ArchivedJob.ImmutableExpiryDate.Name] == DBNull.Value ? null :
                    database.ParseDataRowMember<DateTime?>(row, Schema.ArchivedJob.ImmutableExpiryDate.Name, false),
                
                CbtBackupStatus = database.ParseDataRowMember<BackupCbtStatus>(row, Schema.ArchivedJob.CbtBackupStatus.Name, true),
                CbtValidationStatus = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.CBT.ValidationStatus>(row, Schema.ArchivedJob.CbtValidationStatus.Name, true),
                JobType = new Lannoto.Vmb.SharedContracts.Data.Jobs.JobType
                {
                    OperationType =
                        database.ParseDataRowMember<JobOperationType>(row, Schema.ArchivedJob.JobOperationType.Name, true),
                    SubOperationType =
                        database.ParseDataRowMember<JobSubOperationType>(row, Schema.ArchivedJob.JobSubOperationType.Name,
                            true)
                },
                TriggerType = database.ParseDataRowMember<TriggerType>(row, Schema.ArchivedJob.TriggerType.Name, true),
                ScheduledTime = timeScheduled,
                OperationTime = timeStarted ?? default(DateTime),
                OperationResult = new Lannoto.Vmb.SharedContracts.Data.Controllers.BaseOperationResult
                {
                    FirstBackup = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.FirstBackup.Name, false),
                    TimeStarted = timeStarted,
                    TimeEnded = timeEnded,
                    ActiveDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.ActiveDuration.Name, false),
                    TotalDuration = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalDuration.Name, false),
                    JobResult = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>(row,
                        Schema.ArchivedJob.JobResult.Name, true),
                    OriginalSizeProcessed =
                        database.ParseDataRowMember<long>(row, Schema.ArchivedJob.OriginalSizeProcessed.Name, false),
                    TreatedSizeProcessed =
                        database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TreatedSizeProcessed.Name, false),
                    FilesProcessedCount =
                        database.ParseDataRowMember<long>(row, Schema.ArchivedJob.FilesProcessedCount.Name, false),
                    TopLevelErrorMessageBriefs =
                        new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Deserialize<List<ErrorMessageBrief>>(
                            database.ParseDataRowMember<string>(row, Schema.ArchivedJob.JsonErrors.Name, false)),
                    TotalSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalSize.Name, false),
                    HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.HasWarnings.Name, false),
                    SplaLicense = database.ParseDataRowMember<bool>(row, Schema.ArchivedJob.SplaLicense.Name, false),
                    LicenseKey = database.ParseDataRowMember<string>(row, Schema.ArchivedJob.LicenseKey.Name, false),

                    TotalVmSourceSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalVmSourceSize.Name, false),
                    TotalLatestSize = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.TotalLatestSize.Name, false),
                    UncompressedWrittenData = database.ParseDataRowMember<long>(row, Schema.ArchivedJob.UncompressedWrittenData.Name, false)
                }
            };

            // For VMware source hosts, jobs other than VM file restores get their VM name prefixed
            // with the VM system id. A row with system id "vm-42" and name "web01" ends up as
            // "vm-42 - web01". An empty or null name is left unchanged so no bare prefix appears.
            if (archivedJob.JobType.OperationType != JobOperationType.VmFileRestore && !string.IsNullOrEmpty(archivedJob.SourceVmName) && archivedJob.SourceHostType == HostType.VmWare)
            {
                archivedJob.SourceVmName = archivedJob.SourceVirtualMachineSystemId + " - " + archivedJob.SourceVmName;
            }

            // EntityType is optional in the table; reading it as int? lets a null cell leave the
            // property untouched.
            var entityType = database.ParseDataRowMember<int?>(row, Schema.ArchivedJob.EntityType.Name, false);
            if (entityType != null)
            {
                // The stored integer is narrowed to byte before the cast to the EntityTypes enum.
                archivedJob.EntityType = (Lannoto.Store.Contracts.EntityIdentifier.EntityTypes)((byte)entityType);
            }

            // Fields the row does not hold, such as job files and operation parameters, are left
            // at their defaults on the returned job.
            return archivedJob;
        }

        /// <summary>
        /// Reads one archived job file row back into a JobFile, mirroring ArchivedJobFileValues;
        /// the parent job key is not read, so the caller must associate the file with its job.
        /// </summary>
        public static JobFile ArchivedJobFile(DataRow row, IDatabase database)
        {
            // ActionCode is parsed as an enum with the flag set to true, as with the other enum
            // columns; the paths are plain strings.
            var jobFile = new JobFile
            {
                ID = database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.ArchivedJobFileId.Name, false),
                ActionCode = database.ParseDataRowMember<ActionCode>(row, Schema.ArchivedJobFile.ActionCode.Name, true),
                DestinationFilePath =
                    database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.DestinationFilePath.Name, false),
                SourceFilePath = database.ParseDataRowMember<string>(row, Schema.ArchivedJobFile.SourceFilePath.Name, false)
            };

            // The JobFile gets the archived file row id as its ID, not an id from the live job.
            return jobFile;
        }

        /// <summary>
        /// Seeds an ArchivedJob from a live Job before it is stored. The archived ID is not set
        /// here, while ArchivedJobValues writes job.ID as the archived job id column. Location,
        /// host, user and realm details are not derived from the job here; the values builder
        /// receives them as separate arguments.
        /// </summary>
        public static ArchivedJob ArchivedJob(Job job)
        {
            // The live job's ID becomes JobId, and its host and VM fields become the source-side
            // fields; result, parameters and files are carried over as the same properties.
            var archivedJob = new ArchivedJob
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

            // A job without an entity leaves EntityType null, which makes ArchivedJobValues skip
            // the EntityType column.
            if (job.Entity != null)
            {
                archivedJob.EntityType = job.Entity.EntityType;
            }

            // The returned job has no destination fields set; those come only from the arguments
            // of ArchivedJobValues or from a stored row.
            return archivedJob;
        }


    }
}
