using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.VssRepo.Helpers
{
    /// <summary>
    /// Holds the table and column definitions used by DataDefinitionBuilder to create tables and
    /// add columns. The first commit names the column kinds INTEGER and TEXT the other way round
    /// from what the columns hold (ids, GUIDs, JSON and timestamps in "INTEGER", flags and the OS
    /// type in "TEXT", the upgrade adding UsingCbt as INTEGER); SQLite returns a column's values
    /// by its declared type, so here each column is declared as what it holds.
    /// </summary>
    public static class Schema
    {
        public static class SnapshotRequest
        {
            public static string TableName = "SnapshotRequest";
            /// <summary>
            /// The only column marked PrimaryKey in any table; Volume, VirtualMachine and Job link
            /// to a request through their own SnapshotRequestId column.
            /// </summary>
            public static FieldProperty SnapshotRequestId = new FieldProperty { Name = "SnapshotRequestId", FullName = $"{TableName}.SnapshotRequestId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty SnapshotSetId = new FieldProperty { Name = "SnapshotSetId", FullName = $"{TableName}.SnapshotSetId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty ClusterId = new FieldProperty { Name = "ClusterId", FullName = $"{TableName}.ClusterId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty HostId = new FieldProperty { Name = "HostId", FullName = $"{TableName}.HostId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// RequestTimestamp, LastHeartBeatTimestamp and SnapshotDetails set no NotNull, so
            /// these may be left empty.
            /// </summary>
            public static FieldProperty RequestTimestamp = new FieldProperty { Name = "RequestTimestamp", FullName = $"{TableName}.RequestTimestamp", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty HostOperatingSystemType = new FieldProperty { Name = "HostOperatingSystemType", FullName = $"{TableName}.HostOperatingSystemType", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true };
            public static FieldProperty LastHeartBeatTimestamp = new FieldProperty { Name = "LastHeartBeatTimestamp", FullName = $"{TableName}.LastHeartBeatTimestamp", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty SnapshotDetails = new FieldProperty { Name = "SnapshotDetails", FullName = $"{TableName}.SnapshotDetails", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty AppConsistent = new FieldProperty { Name = "AppConsistent", FullName = $"{TableName}.AppConsistent", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true };
            /// <summary>
            /// Declared INTEGER, as UpdateConfigData adds it to existing tables.
            /// </summary>
            public static FieldProperty UsingCbt = new FieldProperty { Name = "UsingCbt", FullName = $"{TableName}.UsingCbt", PrimaryKey = false, FieldType = DataType.Integer };

            // Keep any newly added fields at the end so that existing tables can get updated with these
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { SnapshotRequestId, SnapshotSetId, ClusterId, HostId, RequestTimestamp, LastHeartBeatTimestamp, SnapshotDetails, HostOperatingSystemType, AppConsistent, UsingCbt };
        }

        public static class Volume
        {
            public static string TableName = "Volume";
            public static FieldProperty SnapshotRequestId = new FieldProperty { Name = "SnapshotRequestId", FullName = $"{TableName}.SnapshotRequestId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// PreviousSnapshotId alone among Volume columns allows null.
            /// </summary>
            public static FieldProperty PreviousSnapshotId = new FieldProperty { Name = "PreviousSnapshotId", FullName = $"{TableName}.PreviousSnapshotId", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };
            public static FieldProperty SnapshotId = new FieldProperty { Name = "SnapshotId", FullName = $"{TableName}.SnapshotId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty VolumeIdentifier = new FieldProperty { Name = "VolumeIdentifier", FullName = $"{TableName}.VolumeIdentifier", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty IsCsv = new FieldProperty { Name = "IsCsv", FullName = $"{TableName}.IsCsv", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true };

            // Keep any newly added fields at the end so that existing tables can get updated with these
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { SnapshotRequestId, PreviousSnapshotId, SnapshotId, VolumeIdentifier, IsCsv };
        }

        public static class VirtualMachine
        {
            public static string TableName = "VirtualMachine";
            public static FieldProperty SnapshotRequestId = new FieldProperty { Name = "SnapshotRequestId", FullName = $"{TableName}.SnapshotRequestId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty VirtualMachineSystemId = new FieldProperty { Name = "VirtualMachineSystemId", FullName = $"{TableName}.VirtualMachineSystemId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty VirtualMachineDetails = new FieldProperty { Name = "VirtualMachineDetails", FullName = $"{TableName}.VirtualMachineDetails", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty AppConsistent = new FieldProperty { Name = "AppConsistent", FullName = $"{TableName}.AppConsistent", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true };

            // Keep any newly added fields at the end so that existing tables can get updated with these
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { SnapshotRequestId, VirtualMachineSystemId, VirtualMachineDetails, AppConsistent };
        }

        public static class Job
        {
            public static string TableName = "Job";
            public static FieldProperty SnapshotRequestId = new FieldProperty { Name = "SnapshotRequestId", FullName = $"{TableName}.SnapshotRequestId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty JobId = new FieldProperty { Name = "JobId", FullName = $"{TableName}.JobId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };

            // Keep any newly added fields at the end so that existing tables can get updated with these
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> { SnapshotRequestId, JobId };
        }

        /// <summary>
        /// These are names only and none is a column in the tables above.
        /// </summary>
        public static class SnapshotRequestGroupConcat
        {
            public static string JobIds = "JobIds";
            public static string VirtualMachineSystemIds = "VmIds";
            public static string Volumes = "Volumes";
        }
    }
}
