/*
 * Translates between rows of the chart statistics and job history tables and the objects built
 * from them: chart entries, internal record classes, and column-name-to-value dictionaries for
 * building rows. Readers fetch each column by name through IDatabase.ParseDataRowMember, with
 * names from Schema descriptors or aliases the caller passes. The Values builders write under the
 * same Schema column names that the readers here read. Job start times are written as a
 * whole-second UTC string plus ticks, the machine's zone id and base offset, and read back from
 * that string. Missing zone values fall back to the current machine zone. No state is kept between
 * calls.
 */
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Providers.History.Charts.Helpers.DataRowClasses;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ArchivedJob = Lannoto.Providers.History.Jobs.Helpers.Schema.ArchivedJob;

namespace Lannoto.Providers.History.Charts.Helpers
{
    /// <summary>
    /// Maps data from database models to objects user-facing objects.
    /// </summary>
    public static class Map
    {
        /// <summary>
        /// Builds one compression chart entry from an aggregated row. The five byte totals come
        /// from columns whose names the caller passes as aliases, so each alias must name a column
        /// of the row.
        /// </summary>
        public static CompressionChart CompressionChart(DataRow row,
            IDatabase database,
            ChartQuery chartQuery,
            string totalVmSourceSize,
            string totalLatestSize,
            string latestTotal,
            string latestCompressed,
            string totalBackupSize)
        {
            // init
            CompressionChart thisChart = new CompressionChart();

            // test if enabled
            if (chartQuery.ClusterIds != null && chartQuery.ClusterIds.Any())
            {
                // The cluster id is read only when the query filters by cluster, meaning a
                // non-null list with at least one entry; otherwise ClusterId keeps its default and
                // the row need not carry that column.
                thisChart.ClusterId = database.ParseDataRowMember<string>(row, ArchivedJob.ClusterId.Name);
            }

            // test if enabled
            if (chartQuery.BackupLocationIds != null && chartQuery.BackupLocationIds.Any())
            {
                // Same rule for locations: both the id and the name are read only under a
                // non-empty BackupLocationIds filter.
                thisChart.LocationId = database.ParseDataRowMember<string>(row, ArchivedJob.SourceBackupLocationId.Name);
                thisChart.LocationName = database.ParseDataRowMember<string>(row, ArchivedJob.SourceBackupLocationName.Name);
            }

            // test if enabled
            if (chartQuery.VirtualMachineIds != null && chartQuery.VirtualMachineIds.Any())
            {
                // Same rule for virtual machines: the system id and the VM name are read only
                // under a non-empty VirtualMachineIds filter.
                thisChart.VirtualMachineSystemId = database.ParseDataRowMember<string>(row, ArchivedJob.SourceVirtualMachineSystemId.Name);
                thisChart.VirtualMachineName = database.ParseDataRowMember<string>(row, ArchivedJob.SourceVmName.Name);
            }

            // map rest
            thisChart.TotalOriginalBackupDataBytes = database.ParseDataRowMember<long>(row, totalVmSourceSize);
            // Aliases and properties are not paired name for name: totalVmSourceSize fills
            // TotalOriginalBackupDataBytes, totalLatestSize fills TotalBackupStorageBytes,
            // latestTotal fills OriginalBackupDataBytes and latestCompressed fills
            // CompressedBackupDataBytes.
            thisChart.TotalBackupStorageBytes = database.ParseDataRowMember<long>(row, totalLatestSize);
            thisChart.OriginalBackupDataBytes = database.ParseDataRowMember<long>(row, latestTotal);
            thisChart.CompressedBackupDataBytes = database.ParseDataRowMember<long>(row, latestCompressed);
            thisChart.TotalBackupSize = database.ParseDataRowMember<long>(row, totalBackupSize);

            // return
            return thisChart;
        }

        /// <summary>
        /// Pie chart for one backup location, setting the latest backup folder size against disk
        /// size and free space, all read from a BackupFolderSize row.
        /// </summary>
        public static BackupSizePieChart BackupSizePieChart(DataRow row, IDatabase database)
        {
            return new BackupSizePieChart(){
                LocationId = database.ParseDataRowMember<string>(row, Schema.BackupFolderSize.BackupLocationDbId.Name),
                TotalDriveSpace = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.DiskSize.Name),
                TotalBackupSize = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.BackupFolderSizeLatest.Name),
                FreeDriveSpace = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.FreeSpace.Name)
            };
        }

        /// <summary>
        /// Trend point for one location's latest backup folder size. The date comes from
        /// localDateTime, not from the row, and is cut to local midnight, so 14:35 on a given day
        /// becomes 00:00 of that day with DateTimeKind.Local.
        /// </summary>
        public static TrendBackupSizeChart TrendBackupSizeChart(DataRow row, IDatabase database, DateTime localDateTime)
        {
            return new TrendBackupSizeChart(){
                LocationId = database.ParseDataRowMember<string>(row, Schema.BackupFolderSize.BackupLocationDbId.Name),
                TotalBackupSize = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.BackupFolderSizeLatest.Name),
                Date = new DateTime(year: localDateTime.Year, month: localDateTime.Month, day: localDateTime.Day, hour: 0, minute: 0, second: 0, kind: DateTimeKind.Local)
            };
        }

        /// <summary>
        /// Trend point of transferred data for one day; the processed size comes from the
        /// CompressedData column. The day is read as text from the timeStartedAlias column and must
        /// be exactly a two-digit day, a two-digit month and a four-digit year joined by dashes, or
        /// ParseExact throws FormatException.
        /// </summary>
        public static TrendBackupTransferChart TrendBackupTransferChart(DataRow row, IDatabase database, ChartQuery chartQuery, string timeStartedAlias)
        {
            return new TrendBackupTransferChart()
            {
                OriginalSizeTransferred = database.ParseDataRowMember<long>(row, Schema.DataTransfered.OriginalData.Name),
                ProcessedSizeTransferred = database.ParseDataRowMember<long>(row, Schema.DataTransfered.CompressedData.Name),
                DeduplicatedSizeTransferred = database.ParseDataRowMember<long>(row, Schema.DataTransfered.DeduplicatedData.Name),
                Date = DateTime.ParseExact(database.ParseDataRowMember<string>(row, timeStartedAlias), "dd-MM-yyyy", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Reads every column of a BackupFolderSize row into a record. It mirrors
        /// MapBackupFolderSizeValues key for key, so a column added to one side needs adding to the
        /// other.
        /// </summary>
        public static BackupFolderSizeRecord MapBackupFolderSizeRecord(DataRow row, IDatabase database)
        {
            return new BackupFolderSizeRecord()
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, Schema.BackupFolderSize.RecordDate.Name),
                BackupLocationDbId = database.ParseDataRowMember<string>(row, Schema.BackupFolderSize.BackupLocationDbId.Name),
                BackupFolderSizeLatest = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.BackupFolderSizeLatest.Name),
                BackupFolderSizeOldVersions = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.BackupFolderSizeOldVersions.Name),
                BackupFolderSizeObsolete = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.BackupFolderSizeObsolete.Name),
                FreeSpace = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.FreeSpace.Name),
                DiskSize = database.ParseDataRowMember<long>(row, Schema.BackupFolderSize.DiskSize.Name)
            };
        }

        /// <summary>
        /// Duration trend point taken from a DurationRange row: the start and end timestamps as
        /// stored, plus the operation type read as a JobOperationType.
        /// </summary>
        public static TrendBackupDurationChart MapTrendBackupDurationRecord(DataRow row, IDatabase database)
        {
            return new TrendBackupDurationChart()
            {
                StartTimestamp = database.ParseDataRowMember<DateTime>(row, Schema.DurationRange.StartTime.Name),
                EndTimestamp = database.ParseDataRowMember<DateTime>(row, Schema.DurationRange.EndTime.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.DurationRange.OperationType.Name, true)
            };
        }

        #region Statistics Tables

        /// <summary>
        /// Pairs each backup folder size value with its BackupFolderSize column name, boxing the
        /// values as given with no conversion. The keys match the columns MapBackupFolderSizeRecord
        /// reads.
        /// </summary>
        internal static Dictionary<string, object> MapBackupFolderSizeValues(
            DateTime recordDateUtc,
            string backupLocationDbId,
            long backupFolderSizeLatest,
            long backupFolderSizeOldVersions,
            long backupFolderSizeObsolete,
            long freeSpace,
            long diskSize)
        {
            return new Dictionary<string, object>() {
                { Schema.BackupFolderSize.RecordDate.Name, recordDateUtc },
                { Schema.BackupFolderSize.BackupLocationDbId.Name, backupLocationDbId },
                { Schema.BackupFolderSize.BackupFolderSizeLatest.Name, backupFolderSizeLatest },
                { Schema.BackupFolderSize.BackupFolderSizeOldVersions.Name, backupFolderSizeOldVersions },
                { Schema.BackupFolderSize.BackupFolderSizeObsolete.Name, backupFolderSizeObsolete },
                { Schema.BackupFolderSize.FreeSpace.Name, freeSpace },
                { Schema.BackupFolderSize.DiskSize.Name, diskSize }
            };
        }

        /// <summary>
        /// Reads a DataTransfered row into a record, the read-side counterpart of
        /// MapDataTransferredValues. DedupEnabled stays an int as stored rather than becoming a
        /// bool.
        /// </summary>
        internal static DataTransferredRecord MapDataTransferredRecord(DataRow row, IDatabase database)
        {
            return new DataTransferredRecord()
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, Schema.DataTransfered.RecordDate.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.DataTransfered.OperationType.Name, true),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.DataTransfered.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.DataTransfered.VirtualMachineSystemId.Name),
                OriginalData = database.ParseDataRowMember<long>(row, Schema.DataTransfered.OriginalData.Name),
                DeduplicatedData = database.ParseDataRowMember<long>(row, Schema.DataTransfered.DeduplicatedData.Name),
                CompressedData = database.ParseDataRowMember<long>(row, Schema.DataTransfered.CompressedData.Name),
                DedupEnabled = database.ParseDataRowMember<int>(row, Schema.DataTransfered.DedupEnabled.Name),
            };
        }

        /// <summary>
        /// Column map for the DataTransfered table. Unlike MapChartsJobHistoryValues, the operation
        /// type goes in as the JobOperationType value itself, not cast to int, so the dictionary
        /// holds the enum rather than its number.
        /// </summary>
        internal static Dictionary<string, object> MapDataTransferredValues(
            DateTime recordDateUtc,
            JobOperationType operationType,
            string clusterId,
            string virtualMachineSystemId,
            long originalData,
            long deduplicatedData,
            long compressedData,
            int dedupEnabled)
        {
            return new Dictionary<string, object>() {
                { Schema.DataTransfered.RecordDate.Name, recordDateUtc },
                { Schema.DataTransfered.OperationType.Name, operationType },
                { Schema.DataTransfered.ClusterId.Name, clusterId },
                { Schema.DataTransfered.VirtualMachineSystemId.Name, virtualMachineSystemId },
                { Schema.DataTransfered.OriginalData.Name, originalData },
                { Schema.DataTransfered.DeduplicatedData.Name, deduplicatedData },
                { Schema.DataTransfered.CompressedData.Name, compressedData },
                { Schema.DataTransfered.DedupEnabled.Name, dedupEnabled },
            };
        }

        /// <summary>
        /// Reads a ProtectedVmDataSize row into a record; it is the counterpart of
        /// MapProtectedVmDataSizeValues and uses the same columns.
        /// </summary>
        internal static ProtectedVmDataSizeRecord MapProtectedVmDataSizeRecord(DataRow row, IDatabase database)
        {
            return new ProtectedVmDataSizeRecord()
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, Schema.ProtectedVmDataSize.RecordDate.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.ProtectedVmDataSize.OperationType.Name, true),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ProtectedVmDataSize.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name),
                ProtectedDataSize = database.ParseDataRowMember<long>(row, Schema.ProtectedVmDataSize.ProtectedDataSize.Name),
                DedupEnabled = database.ParseDataRowMember<int>(row, Schema.ProtectedVmDataSize.DedupEnabled.Name),
            };
        }

        /// <summary>
        /// Column map for the ProtectedVmDataSize table. The protectedVmDataSize parameter lands in
        /// the ProtectedDataSize column, and the operation type stays an enum value, as in
        /// MapDataTransferredValues.
        /// </summary>
        internal static Dictionary<string, object> MapProtectedVmDataSizeValues(
            DateTime recordDateUtc,
            JobOperationType operationType,
            string clusterId,
            string virtualMachineSystemId,
            long protectedVmDataSize,
            int dedupEnabled)
        {
            return new Dictionary<string, object>() {
                { Schema.ProtectedVmDataSize.RecordDate.Name, recordDateUtc },
                { Schema.ProtectedVmDataSize.OperationType.Name, operationType },
                { Schema.ProtectedVmDataSize.ClusterId.Name, clusterId },
                { Schema.ProtectedVmDataSize.VirtualMachineSystemId.Name, virtualMachineSystemId },
                { Schema.ProtectedVmDataSize.ProtectedDataSize.Name, protectedVmDataSize },
                { Schema.ProtectedVmDataSize.DedupEnabled.Name, dedupEnabled },
            };
        }

        /// <summary>
        /// Column map for the DurationRange table, including the StartTime and EndTime columns that
        /// MapTrendBackupDurationRecord reads. No time conversion happens here, so the stored times
        /// are exactly the ones passed in.
        /// </summary>
        internal static Dictionary<string, object> MapDurationRangeValues(
            JobOperationType operationType,
            string clusterId,
            string virtualMachineSystemId,
            DateTime startTimeUtc,
            DateTime endTimeUtc)
        {
            return new Dictionary<string, object>() {
                { Schema.DurationRange.OperationType.Name, operationType },
                { Schema.DurationRange.ClusterId.Name, clusterId },
                { Schema.DurationRange.VirtualMachineSystemId.Name, virtualMachineSystemId },
                { Schema.DurationRange.StartTime.Name, startTimeUtc },
                { Schema.DurationRange.EndTime.Name, endTimeUtc },
            };
        }

        #endregion Statistics Tables

        #region Charts Job History

        /// <summary>
        /// Creates an mapping from parameters to the table schema for the ChartsJobHistory table.
        /// </summary>
        internal static Dictionary<string, object> MapChartsJobHistoryValues(
            string virtualMachineDbId,
            string jobId,
            JobOperationType operationType,
            JobSubOperationType subOperationType,
            Vmb.SharedContracts.Data.Controllers.BaseResult jobResult,
            bool hasWarnings,
            DateTime timeStarted,
            long totalDuration,
            uint ReplicationFlags)
        {
            // Normalises the start time to UTC. A value of Kind Utc is kept as it is, while a
            // Local or Unspecified value is treated as local time and shifted by the machine's
            // offset.
            var timeStartedUtc = timeStarted.ToUniversalTime();
            // The zone id recorded is the machine's local zone at the time of the call, not a zone
            // carried by timeStarted.
            var timeStartedTz = TimeZoneInfo.Local.Id;
            // The offset is taken in minutes from BaseUtcOffset, the zone's standard offset, so
            // daylight saving is ignored: a zone at UTC+1 stores 60 in both summer and winter.
            var timeStartedOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            // Enums and the bool are stored as ints, with HasWarnings as 1 or 0. The start time
            // goes in twice: as a UTC string to whole seconds, where K writes Z for a UTC value
            // (for example T08:15:00Z), and as Ticks, which keeps the sub-second part the string
            // drops.
            return new Dictionary<string, object>() {
                { Schema.ChartsJobHistory.VirtualMachineDbId.Name, virtualMachineDbId },
                { Schema.ChartsJobHistory.JobId.Name, jobId },
                { Schema.ChartsJobHistory.OperationType.Name, (int)operationType },
                { Schema.ChartsJobHistory.SubOperationType.Name, (int)subOperationType },
                { Schema.ChartsJobHistory.JobResult.Name, (int)jobResult },
                { Schema.ChartsJobHistory.HasWarnings.Name, Convert.ToInt32(hasWarnings) },
                { Schema.ChartsJobHistory.TimeStartedUtc.Name, timeStartedUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK") },
                { Schema.ChartsJobHistory.TimeStartedOffset.Name, timeStartedOffset },
                { Schema.ChartsJobHistory.TimeStartedTz.Name, timeStartedTz },
                { Schema.ChartsJobHistory.TimeStartedTicks.Name, timeStartedUtc.Ticks },
                { Schema.ChartsJobHistory.TotalDuration.Name, totalDuration },
                { Schema.ChartsJobHistory.ReplicationFlags.Name, (int)ReplicationFlags }
            };
        }

        /// <summary>
        /// Reads a ChartsJobHistory row back into a record, undoing MapChartsJobHistoryValues.
        /// TimeStartedUtc and TimeStartedOffset are read through the row indexer, so the row's
        /// table must contain those columns or DataRow throws ArgumentException.
        /// </summary>
        internal static ChartsJobHistoryRecord MapChartsJobHistoryRecord(DataRow row, IDatabase database)
        {
            DateTime timeStarted;

            // The DBNull check comes before parsing because ToString on DBNull gives an empty
            // string, which ParseExact would reject.
            if (row[Schema.ChartsJobHistory.TimeStartedUtc.Name] != DBNull.Value)
            {
                // Parses the exact format MapChartsJobHistoryValues writes. With AdjustToUniversal
                // the trailing Z is honoured and the result has Kind Utc. The ticks column is not
                // read, so the sub-second part is lost on the way back.
                timeStarted =
                    DateTime.ParseExact(
                    row[Schema.ChartsJobHistory.TimeStartedUtc.Name].ToString(),
                    "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal);
            }
            else
            {
                // Default to minvalue
                timeStarted = new DateTime();
            }

            string timeStartedTz = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.TimeStartedTz.Name);

            // A null or empty stored zone id falls back to the machine's current local zone id,
            // the same value the writer would record on this machine.
            timeStartedTz = !string.IsNullOrEmpty(timeStartedTz) ? timeStartedTz : TimeZoneInfo.Local.Id;

            // A null offset likewise falls back to the current local base offset in minutes; the
            // Int16 from Convert.ToInt16 widens to int, the type of the conditional.
            var timeStartedOffset = (row[Schema.ChartsJobHistory.TimeStartedOffset.Name] != DBNull.Value)
                ? database.ParseDataRowMember<int>(row[Schema.ChartsJobHistory.TimeStartedOffset.Name])
                : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            // HasWarnings, stored as 1 or 0, is read as a bool. ReplicationFlags is stored as an
            // int and converted back in a checked context, so a negative stored value throws
            // OverflowException instead of wrapping around.
            return new ChartsJobHistoryRecord()
            {
                VirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.VirtualMachineDbId.Name),
                JobId = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.JobId.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.ChartsJobHistory.OperationType.Name, true),
                SubOperationType = database.ParseDataRowMember<JobSubOperationType>(row, Schema.ChartsJobHistory.SubOperationType.Name, true),
                HasWarnings = database.ParseDataRowMember<bool>(row, Schema.ChartsJobHistory.HasWarnings.Name),
                TimeStartedUtc = timeStarted,
                TimeStartedOffset = timeStartedOffset,
                TimeStartedTz = timeStartedTz,
                TotalDuration = database.ParseDataRowMember<long>(row, Schema.ChartsJobHistory.TotalDuration.Name),
                JobResult = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>(row, Schema.ChartsJobHistory.JobResult.Name, true),
                ReplicationFlags = checked((uint)database.ParseDataRowMember<int>(row, Schema.ChartsJobHistory.ReplicationFlags.Name))
            };
        }

        /// <summary>
        /// Builds a ReplicationHistoryChart from a ChartsJobHistory row. The start time uses the
        /// same parse and null fallback as MapChartsJobHistoryRecord.
        /// </summary>
        internal static ReplicationHistoryChart MapReplicationHistoryChart(DataRow row, IDatabase database)
        {
            DateTime timeStarted;
            // The DBNull check comes first here for the same reason as in
            // MapChartsJobHistoryRecord: an empty string from DBNull would fail ParseExact.
            if (row[Schema.ChartsJobHistory.TimeStartedUtc.Name] != DBNull.Value)
            {
                timeStarted =
                    DateTime.ParseExact(
                    row[Schema.ChartsJobHistory.TimeStartedUtc.Name].ToString(),
                    "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal);
            }
            else
            {
                timeStarted = new DateTime();
            }

            string timeStartedTz = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.TimeStartedTz.Name);

            timeStartedTz = !string.IsNullOrEmpty(timeStartedTz) ? timeStartedTz : TimeZoneInfo.Local.Id;

            var timeStartedOffset = (row[Schema.ChartsJobHistory.TimeStartedOffset.Name] != DBNull.Value)
                ? database.ParseDataRowMember<int>(row[Schema.ChartsJobHistory.TimeStartedOffset.Name])
                : Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

            // Only the identity, the operation types, the start time and the result are copied
            // into the chart; the row's warnings, duration and replication flags are not read.
            return new ReplicationHistoryChart()
            {
                VirtualMachineDbId = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.VirtualMachineDbId.Name),
                JobId = database.ParseDataRowMember<string>(row, Schema.ChartsJobHistory.JobId.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Schema.ChartsJobHistory.OperationType.Name, true),
                SubOperationType = database.ParseDataRowMember<JobSubOperationType>(row, Schema.ChartsJobHistory.SubOperationType.Name, true),
                TimeStartedUtc = timeStarted,
                JobResult = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult>(row, Schema.ChartsJobHistory.JobResult.Name, true),
            };
        }

        #endregion Charts Job History
    }
}
