using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.Database;
using static Lannoto.Providers.History.ChartsV7.Helpers.Schema;
using Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses;

namespace Lannoto.Providers.History.ChartsV7.Helpers
{
    /// <summary>
    /// The map class, responsible for mapping database entities to Lannoto.Contracts objects.
    /// </summary>
    public static class Map
    {

        #region Historical Charts

        #region Backup Size & Capacity Charts
        /// <summary>
        /// Maps the backup size pie chart.
        /// </summary>
        /// <param name="row">The row of data to map to an Lannoto.Contracts entity.</param>
        /// <param name="database">Provides access to IDatabase methods like ParseDataRowMember{T}</param>
        /// <returns>A populated Lannoto.Contracts <see cref="BackupSizePieChart"/>.</returns>
        public static BackupSizePieChart BackupSizePieChart(DataRow row, IDatabase database)
        {
            // Each call maps one row to one chart slice, so the location id is what ties the drive
            // space and backup size figures of that row together.
            var pieChart = new BackupSizePieChart();
            var offsiteLocationId = database.ParseDataRowMember<string>(row, BackupFolderSize.BackupLocationDbId.Name);

            pieChart.LocationId = offsiteLocationId;
            // Total drive space, backup size and free space are all read from the same row, so
            // they describe one location at the same moment.
            pieChart.TotalDriveSpace = database.ParseDataRowMember<long>(row, BackupFolderSize.DiskSize.Name);
            pieChart.TotalBackupSize = database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeLatest.Name);
            pieChart.FreeDriveSpace = database.ParseDataRowMember<long>(row, BackupFolderSize.FreeSpace.Name);

            return pieChart;
        }

        /// <summary>
        /// Maps the trend backup size chart.
        /// </summary>
        /// <param name="row">The row of data to map to an Lannoto.Contracts entity.</param>
        /// <param name="database">Provides access to IDatabase methods like ParseDataRowMember{T}</param>
        /// <param name="localDateTime">Local date to use for the chart entries</param>
        /// <returns>A populated Lannoto.Contracts <see cref="TrendBackupSizeChart"/>.</returns>
        public static TrendBackupSizeChart TrendBackupSizeChart(DataRow row, IDatabase database, DateTime localDateTime)
        {
            // Produces one point of the backup size trend for a single location and a single day.
            var historyItem = new TrendBackupSizeChart();
            var locationId = database.ParseDataRowMember<string>(row, BackupFolderSize.BackupLocationDbId.Name);

            historyItem.LocationId = locationId;
            historyItem.TotalBackupSize = database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeLatest.Name);
            // The time of day is dropped and the kind is forced to Local, so every entry for the
            // same calendar day lands on the same chart point whatever time the caller passes. For
            // example, 2013-01-28 17:42 becomes 2013-01-28 00:00 Local.
            historyItem.Date = new DateTime(localDateTime.Year, localDateTime.Month, localDateTime.Day, 0, 0, 0, DateTimeKind.Local);

            return historyItem;
        }
        #endregion //Backup Size & Capacity Charts

        #region Traffic Charts
        /// <summary>
        /// Maps the trend backup transfer chart.
        /// <example>
        /// <para>results to contain:</para>
        /// <para>backup idx bin | compressed   | non-dedup    | original     | backup hours | date</para>
        /// <para>           640 | 330490519537 | 427542141774 | 497508689941 | 0            | 2013-01-28</para>
        /// <para>           396 | 227047834722 | 304197074323 | 350219412396 | 0            | 2013-01-29</para>
        /// </example>
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <param name="chartQuery">The chart query.</param>
        /// <param name="timeStartedAlias">The time started alias.</param>
        /// <returns>
        /// A Lannoto.Contracts <see cref="TrendBackupTransferChart"/> object.
        /// </returns>
        public static TrendBackupTransferChart TrendBackupTransferChart(DataRow row, IDatabase database, ChartQuery chartQuery, string timeStartedAlias)
        {
            // The transfer columns are read by their DataTransfered names, so the query that
            // builds the row has to alias its aggregates with exactly those names.
            var transferChart = new TrendBackupTransferChart();

            transferChart.OriginalSizeTransferred = database.ParseDataRowMember<long>(row, DataTransfered.OriginalData.Name);
            // The chart's processed size is filled from the compressed column, not from a column
            // of its own.
            transferChart.ProcessedSizeTransferred = database.ParseDataRowMember<long>(row, DataTransfered.CompressedData.Name);
            transferChart.DeduplicatedSizeTransferred = database.ParseDataRowMember<long>(row, DataTransfered.DeduplicatedData.Name);
            // The time-started column has to come back as text in exactly dd-MM-yyyy form, such as
            // 28-01-2013. Any other format, or a null value, makes ParseExact throw and fails the
            // whole mapping. The result has DateTimeKind.Unspecified.
            transferChart.Date = DateTime.ParseExact(database.ParseDataRowMember<string>(row, timeStartedAlias), "dd-MM-yyyy", CultureInfo.InvariantCulture);

            return transferChart;
        }
        #endregion //Traffic Charts

        /// <summary>
        /// Maps the backup folder size record.
        /// <para>IMPORTANT: This mapping function only works for the tmp_lasthourly table and not the 
        /// BackupFolderSize historical table anymore. The historical tables lacks the DiskSize and FreeSpace properties.</para>
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns>
        /// A <see cref="BackupFolderSizeRecord"/> based on the provided row.
        /// </returns>
        public static BackupFolderSizeRecord MapBackupFolderSizeRecord(DataRow row, IDatabase database)
        {
            // Every size column is read as long, so byte counts above Int32.MaxValue fit without
            // overflow.
            var record = new BackupFolderSizeRecord();

            // The record date is read as stored and treated as UTC, and no conversion happens
            // here.
            record.RecordDateUtc = database.ParseDataRowMember<DateTime>(row, BackupFolderSize.RecordDate.Name);
            record.BackupLocationDbId = database.ParseDataRowMember<string>(row, BackupFolderSize.BackupLocationDbId.Name);
            record.BackupFolderSizeLatest = database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeLatest.Name);
            record.BackupFolderSizeOldVersions = database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeOldVersions.Name);
            record.BackupFolderSizeObsolete = database.ParseDataRowMember<long>(row, BackupFolderSize.BackupFolderSizeObsolete.Name);
            record.FreeSpace = database.ParseDataRowMember<long>(row, BackupFolderSize.FreeSpace.Name);
            record.DiskSize = database.ParseDataRowMember<long>(row, BackupFolderSize.DiskSize.Name);

            return record;
        }

        /// <summary>
        /// Maps the trend backup duration record.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        public static TrendBackupDurationChart MapTrendBackupDurationRecord(DataRow row, IDatabase database)
        {
            // The start and end timestamps come from the DurationRange columns, so the row has to
            // come from the duration range query and not from the hourly Duration table.
            var record = new TrendBackupDurationChart();
            record.StartTimestamp = database.ParseDataRowMember<DateTime>(row, DurationRange.StartTime.Name);
            record.EndTimestamp = database.ParseDataRowMember<DateTime>(row, DurationRange.EndTime.Name);
            // The third argument true is passed every time an enum column is parsed in this class.
            record.OperationType = database.ParseDataRowMember<Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType>(row, DurationRange.OperationType.Name, true);
            return record;
        }
        #endregion //Historical Charts

        #region Repository Mapping Datatypes

        #region Data Transferred Table
        /// <summary>
        /// Maps the data transferred values.
        /// </summary>
        /// <param name="recordDateUtc">The record date UTC.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system identifier.</param>
        /// <param name="originalData">The original data.</param>
        /// <param name="deduplicatedData">The deduplicated data.</param>
        /// <param name="compressedData">The compressed data.</param>
        /// <param name="dedupEnabled">The dedup enabled.</param>
        /// <returns></returns>
        internal static Dictionary<string, object> MapDataTransferredValues(DateTime recordDateUtc, JobOperationType operationType, string clusterId, string virtualMachineSystemId,
            long originalData, long deduplicatedData, long compressedData, int dedupEnabled)
        {
            // Builds the column-to-value set for a row of the data transferred table. The keys are
            // the schema column names, so a renamed schema column changes the key without any
            // other code having to change.
            var dict = new Dictionary<string, object>()
                {
                    { DataTransfered.RecordDate.Name, recordDateUtc },
                    { DataTransfered.OperationType.Name, operationType },
                    { DataTransfered.ClusterId.Name, clusterId },
                    { DataTransfered.VirtualMachineSystemId.Name, virtualMachineSystemId },
                    { DataTransfered.OriginalData.Name, originalData },
                    { DataTransfered.DeduplicatedData.Name, deduplicatedData },
                    { DataTransfered.CompressedData.Name, compressedData },
                    { DataTransfered.DedupEnabled.Name, dedupEnabled }
                };

            return dict;
        }

        /// <summary>
        /// Maps the data transferred record.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        internal static DataTransferredRecord MapDataTransferredRecord(DataRow row, IDatabase database)
        {
            // This reads back exactly the columns written by MapDataTransferredValues, so the two
            // methods have to change together.
            var record = new DataTransferredRecord();
            record.RecordDateUtc = database.ParseDataRowMember<DateTime>(row, DataTransfered.RecordDate.Name);
            record.OperationType = database.ParseDataRowMember<JobOperationType>(row, DataTransfered.OperationType.Name, true);
            record.ClusterId = database.ParseDataRowMember<string>(row, DataTransfered.ClusterId.Name);
            record.VirtualMachineSystemId = database.ParseDataRowMember<string>(row, DataTransfered.VirtualMachineSystemId.Name);
            record.OriginalData = database.ParseDataRowMember<long>(row, DataTransfered.OriginalData.Name);
            record.DeduplicatedData = database.ParseDataRowMember<long>(row, DataTransfered.DeduplicatedData.Name);
            record.CompressedData = database.ParseDataRowMember<long>(row, DataTransfered.CompressedData.Name);
            record.DedupEnabled = database.ParseDataRowMember<int>(row, DataTransfered.DedupEnabled.Name);
            
            return record;
        }
        #endregion // Data Transferred Table

        #region Protected Vm Data Size Table
        /// <summary>
        /// Maps the protected vm data size values.
        /// </summary>
        /// <param name="recordDateUtc">The record date UTC.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system identifier.</param>
        /// <param name="protectedVmDataSize">Size of the protected vm data.</param>
        /// <param name="dedupEnabled">The dedup enabled.</param>
        /// <returns></returns>
        internal static Dictionary<string, object> MapProtectedVmDataSizeValues(DateTime recordDateUtc, JobOperationType operationType, string clusterId, string virtualMachineSystemId,
            long protectedVmDataSize, int dedupEnabled)
        {
            // Builds the column-to-value set for a row of the protected VM data size table. It has
            // to stay in step with MapProtectedVmDataSizeRecord.
            var dict = new Dictionary<string, object>()
                {
                    { ProtectedVmDataSize.RecordDate.Name, recordDateUtc },
                    { ProtectedVmDataSize.OperationType.Name, operationType },
                    { ProtectedVmDataSize.ClusterId.Name, clusterId },
                    { ProtectedVmDataSize.VirtualMachineSystemId.Name, virtualMachineSystemId },
                    { ProtectedVmDataSize.ProtectedDataSize.Name, protectedVmDataSize },
                    { ProtectedVmDataSize.DedupEnabled.Name, dedupEnabled }
                };

            return dict;
        }

        /// <summary>
        /// Maps the protected vm data size record.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        internal static ProtectedVmDataSizeRecord MapProtectedVmDataSizeRecord(DataRow row, IDatabase database)
        {
            // This reads back the same columns that MapProtectedVmDataSizeValues writes.
            var record = new ProtectedVmDataSizeRecord();
            record.RecordDateUtc = database.ParseDataRowMember<DateTime>(row, ProtectedVmDataSize.RecordDate.Name);
            record.OperationType = database.ParseDataRowMember<JobOperationType>(row, ProtectedVmDataSize.OperationType.Name, true);
            record.ClusterId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.ClusterId.Name);
            record.VirtualMachineSystemId = database.ParseDataRowMember<string>(row, ProtectedVmDataSize.VirtualMachineSystemId.Name);
            record.ProtectedDataSize = database.ParseDataRowMember<long>(row, ProtectedVmDataSize.ProtectedDataSize.Name);
            record.DedupEnabled = database.ParseDataRowMember<int>(row, ProtectedVmDataSize.DedupEnabled.Name);

            return record;
        }
        #endregion // Protected Vm Data Size Table

        #region Backup Folder Size Table
        /// <summary>
        /// Maps the backup folder size values.
        /// </summary>
        /// <param name="recordDateUtc">The record date UTC.</param>
        /// <param name="backupLocationDbId">The backup location db identifier.</param>
        /// <param name="backupFolderSizeLatest">The backup folder size latest.</param>
        /// <param name="backupFolderSizeOldVersions">The backup folder size old versions.</param>
        /// <param name="backupFolderSizeObsolete">The backup folder size obsolete.</param>
        /// <param name="freeSpace">The free space.</param>
        /// <param name="diskSize">Size of the disk.</param>
        /// <returns></returns>
        internal static Dictionary<string, object> MapBackupFolderSizeValues(DateTime recordDateUtc, string backupLocationDbId, long backupFolderSizeLatest, 
            long backupFolderSizeOldVersions, long backupFolderSizeObsolete, long freeSpace, long diskSize)
        {
            // Includes FreeSpace and DiskSize, which MapBackupFolderSizeRecord expects to find
            // when it reads a row back.
            var dict = new Dictionary<string, object>()
                {
                    { BackupFolderSize.RecordDate.Name, recordDateUtc },
                    { BackupFolderSize.BackupLocationDbId.Name, backupLocationDbId },
                    { BackupFolderSize.BackupFolderSizeLatest.Name, backupFolderSizeLatest },
                    { BackupFolderSize.BackupFolderSizeOldVersions.Name, backupFolderSizeOldVersions },
                    { BackupFolderSize.BackupFolderSizeObsolete.Name, backupFolderSizeObsolete },
                    { BackupFolderSize.FreeSpace.Name, freeSpace },
                    { BackupFolderSize.DiskSize.Name, diskSize }
                };

            return dict;
        }
        #endregion // Backup Folder Size Table

        /// <summary>
        /// Maps the duration record.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        internal static DurationRecord MapDurationRecord(DataRow row, IDatabase database)
        {
            // Only the key columns are set here. The Hours array comes pre-sized to 24 entries by
            // the DurationRecord constructor.
            var recordDurataion = new DurationRecord
            {
                RecordDateUtc = database.ParseDataRowMember<DateTime>(row, Duration.RecordDate.Name),
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Duration.OperationType.Name, true),
                ClusterId = database.ParseDataRowMember<string>(row, Duration.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Duration.VirtualMachineSystemId.Name)
            };

            //parse bulk of hours from result row
            recordDurataion.Hours[0] = database.ParseDataRowMember<bool>(row, Duration.HourZero.Name);
            // Index n holds the flag for hour column n, so indices 0 through 23 have to stay
            // aligned with the 24 Duration hour columns.
            recordDurataion.Hours[1] = database.ParseDataRowMember<bool>(row, Duration.HourOne.Name);
            recordDurataion.Hours[2] = database.ParseDataRowMember<bool>(row, Duration.HourTwo.Name);
            recordDurataion.Hours[3] = database.ParseDataRowMember<bool>(row, Duration.HourThree.Name);
            recordDurataion.Hours[4] = database.ParseDataRowMember<bool>(row, Duration.HourFour.Name);
            recordDurataion.Hours[5] = database.ParseDataRowMember<bool>(row, Duration.HourFive.Name);
            recordDurataion.Hours[6] = database.ParseDataRowMember<bool>(row, Duration.HourSix.Name);
            recordDurataion.Hours[7] = database.ParseDataRowMember<bool>(row, Duration.HourSeven.Name);
            recordDurataion.Hours[8] = database.ParseDataRowMember<bool>(row, Duration.HourEight.Name);
            recordDurataion.Hours[9] = database.ParseDataRowMember<bool>(row, Duration.HourNine.Name);
            recordDurataion.Hours[10] = database.ParseDataRowMember<bool>(row, Duration.HourTen.Name);
            recordDurataion.Hours[11] = database.ParseDataRowMember<bool>(row, Duration.HourEleven.Name);
            recordDurataion.Hours[12] = database.ParseDataRowMember<bool>(row, Duration.HourTwelve.Name);
            recordDurataion.Hours[13] = database.ParseDataRowMember<bool>(row, Duration.HourThirteen.Name);
            recordDurataion.Hours[14] = database.ParseDataRowMember<bool>(row, Duration.HourFourteen.Name);
            recordDurataion.Hours[15] = database.ParseDataRowMember<bool>(row, Duration.HourFifteen.Name);
            recordDurataion.Hours[16] = database.ParseDataRowMember<bool>(row, Duration.HourSixteen.Name);
            recordDurataion.Hours[17] = database.ParseDataRowMember<bool>(row, Duration.HourSeventeen.Name);
            recordDurataion.Hours[18] = database.ParseDataRowMember<bool>(row, Duration.HourEighteen.Name);
            recordDurataion.Hours[19] = database.ParseDataRowMember<bool>(row, Duration.HourNineteen.Name);
            recordDurataion.Hours[20] = database.ParseDataRowMember<bool>(row, Duration.HourTwenty.Name);
            recordDurataion.Hours[21] = database.ParseDataRowMember<bool>(row, Duration.HourTwentyOne.Name);
            recordDurataion.Hours[22] = database.ParseDataRowMember<bool>(row, Duration.HourTwentyTwo.Name);
            recordDurataion.Hours[23] = database.ParseDataRowMember<bool>(row, Duration.HourTwentyThree.Name);

            return recordDurataion;
        }

        /// <summary>
        /// Maps the duration values.
        /// </summary>
        /// <param name="recordDateUtc">The record date UTC.</param>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system identifier.</param>
        /// <param name="hours">The hours.</param>
        /// <returns></returns>
        internal static Dictionary<string, object> MapDurationValues(DateTime recordDateUtc, JobOperationType operationType, string clusterId, string virtualMachineSystemId, bool[] hours)
        {
            // hours has to hold at least 24 entries. A shorter array throws
            // IndexOutOfRangeException, and any entries after index 23 are ignored.
            var values = new Dictionary<string, object>()
                {
                    { Duration.RecordDate.Name, recordDateUtc },
                    { Duration.OperationType.Name, operationType },
                    { Duration.ClusterId.Name, clusterId },
                    { Duration.VirtualMachineSystemId.Name, virtualMachineSystemId },
                    { Duration.HourZero.Name, hours[0] },
                    { Duration.HourOne.Name, hours[1] },
                    { Duration.HourTwo.Name, hours[2] },
                    { Duration.HourThree.Name, hours[3] },
                    { Duration.HourFour.Name, hours[4] },
                    { Duration.HourFive.Name, hours[5] },
                    { Duration.HourSix.Name, hours[6] },
                    { Duration.HourSeven.Name, hours[7] },
                    { Duration.HourEight.Name, hours[8] },
                    { Duration.HourNine.Name, hours[9] },
                    { Duration.HourTen.Name, hours[10] },
                    { Duration.HourEleven.Name, hours[11] },
                    { Duration.HourTwelve.Name, hours[12] },
                    { Duration.HourThirteen.Name, hours[13] },
                    { Duration.HourFourteen.Name, hours[14] },
                    { Duration.HourFifteen.Name, hours[15] },
                    { Duration.HourSixteen.Name, hours[16] },
                    { Duration.HourSeventeen.Name, hours[17] },
                    { Duration.HourEighteen.Name, hours[18] },
                    { Duration.HourNineteen.Name, hours[19] },
                    { Duration.HourTwenty.Name, hours[20] },
                    { Duration.HourTwentyOne.Name, hours[21] },
                    { Duration.HourTwentyTwo.Name, hours[22] },
                    { Duration.HourTwentyThree.Name, hours[23] }
                };
            return values;
        }
        /// <summary>
        /// Maps the duration rangerecord.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        internal static DurationRangeRecord MapDurationRangeRecord(DataRow row, IDatabase database)
        {
            // The key columns are read using Duration names, while the start and end times use
            // DurationRange names. Both sets of names have to resolve to columns of the same row.
            var record = new DurationRangeRecord
            {
                OperationType = database.ParseDataRowMember<JobOperationType>(row, Duration.OperationType.Name, true),
                ClusterId = database.ParseDataRowMember<string>(row, Duration.ClusterId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row, Duration.VirtualMachineSystemId.Name),
                StartTimeUtc = database.ParseDataRowMember<DateTime>(row, DurationRange.StartTime.Name),
                EndTimeUtc = database.ParseDataRowMember<DateTime>(row, DurationRange.EndTime.Name)
            };
            return record;
        }

        /// <summary>
        /// Maps the duration range values.
        /// </summary>
        /// <param name="operationType">Type of the operation.</param>
        /// <param name="clusterId">The cluster identifier.</param>
        /// <param name="virtualMachineSystemId">The virtual machine system identifier.</param>
        /// <param name="startTimeUtc">The start time UTC.</param>
        /// <param name="endTimeUtc">The end time UTC.</param>
        /// <returns></returns>
        internal static Dictionary<string, object> MapDurationRangeValues(JobOperationType operationType, string clusterId, string virtualMachineSystemId, DateTime startTimeUtc, DateTime endTimeUtc)
        {
            // There is no record date here, because the range is identified only by its operation,
            // cluster, VM and start and end times.
            var values = new Dictionary<string, object>()
            {
                { DurationRange.OperationType.Name, operationType },
                { DurationRange.ClusterId.Name, clusterId },
                { DurationRange.VirtualMachineSystemId.Name, virtualMachineSystemId },
                { DurationRange.StartTime.Name, startTimeUtc},
                { DurationRange.EndTime.Name, endTimeUtc}
            };

            return values;
        }
        #endregion
    }
}
