/*
 * Describes five chart-history tables as static column descriptors. Each nested class holds a
 * TableName, one FieldProperty per column and a Fields list that gathers those descriptors in a
 * fixed order. Each FullName is built as table name, dot, column name, so code can use either the
 * bare column word or a table-qualified one. C# runs static field initializers top to bottom
 * within each nested class when that class is first used. So TableName is set before any FullName
 * is formatted, and every descriptor exists before Fields collects it.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.Charts.Helpers
{
    /// <summary>
    /// Another static class named Schema sits under the DataVerification namespace. A file that
    /// imports both namespaces must say which one it means.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Seven columns. RecordDate and BackupLocationDbId are Integer and marked NotNull, while
        /// the five size and space columns are Text and leave NotNull unset.
        /// </summary>
        public static class BackupFolderSize
        {
            /// <summary>
            /// The initializers below read this once. FullName keeps the string formatted at
            /// start-up, so assigning a new value to this public field later does not change any
            /// FullName already built.
            /// </summary>
            public static string TableName = "BackupFolderSize";

            /// <summary>
            /// FullName formats to "BackupFolderSize.RecordDate": TableName fills {0} and the
            /// column literal fills {1}. Every descriptor in this file follows the same pattern.
            /// </summary>
            public static FieldProperty RecordDate = new FieldProperty
            {
                Name = "RecordDate",
                FullName = string.Format("{0}.{1}", TableName, "RecordDate"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            /// <summary>
            /// This column is Integer and NotNull. The same column word is the primary key of
            /// BackupLocation in the DataVerification schema.
            /// </summary>
            public static FieldProperty BackupLocationDbId = new FieldProperty
            {
                Name = "BackupLocationDbId",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationDbId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            /// <summary>
            /// Typed as Text, as are BackupFolderSizeOldVersions, BackupFolderSizeObsolete,
            /// FreeSpace and DiskSize; only the two columns above are Integer.
            /// </summary>
            public static FieldProperty BackupFolderSizeLatest = new FieldProperty
            {
                Name = "BackupFolderSizeLatest",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeLatest"),
                FieldType = DataType.Text
            };

            public static FieldProperty BackupFolderSizeOldVersions = new FieldProperty
            {
                Name = "BackupFolderSizeOldVersions",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeOldVersions"),
                FieldType = DataType.Text
            };

            public static FieldProperty BackupFolderSizeObsolete = new FieldProperty
            {
                Name = "BackupFolderSizeObsolete",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeObsolete"),
                FieldType = DataType.Text
            };

            public static FieldProperty FreeSpace = new FieldProperty
            {
                Name = "FreeSpace",
                FullName = string.Format("{0}.{1}", TableName, "FreeSpace"),
                FieldType = DataType.Text
            };

            public static FieldProperty DiskSize = new FieldProperty
            {
                Name = "DiskSize",
                FullName = string.Format("{0}.{1}", TableName, "DiskSize"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Lists the seven descriptors in declaration order. It must stay below them, because
            /// initializers run in textual order and a field declared after this list would still
            /// be null when the list is built. A column added to the class but not listed here is
            /// absent from anything that walks Fields.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate, BackupLocationDbId, BackupFolderSizeLatest, BackupFolderSizeOldVersions, BackupFolderSizeObsolete,
                FreeSpace, DiskSize
            };
        }

        /// <summary>
        /// Eight columns. The first four (RecordDate, OperationType, ClusterId,
        /// VirtualMachineSystemId) are NotNull, and the four data columns after them are Text with
        /// NotNull unset.
        /// </summary>
        public static class DataTransfered
        {
            public static string TableName = "DataTransfered";

            public static FieldProperty RecordDate = new FieldProperty
            {
                Name = "RecordDate",
                FullName = string.Format("{0}.{1}", TableName, "RecordDate"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            /// <summary>
            /// Text, unlike the Integer id columns beside it. The same name, type and NotNull
            /// setting recur in DurationRange, ProtectedVmDataSize and ChartsJobHistory, and only
            /// FullName tells them apart, e.g. "DataTransfered.OperationType" versus
            /// "DurationRange.OperationType".
            /// </summary>
            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty OriginalData = new FieldProperty
            {
                Name = "OriginalData",
                FullName = string.Format("{0}.{1}", TableName, "OriginalData"),
                FieldType = DataType.Text
            };

            public static FieldProperty CompressedData = new FieldProperty
            {
                Name = "CompressedData",
                FullName = string.Format("{0}.{1}", TableName, "CompressedData"),
                FieldType = DataType.Text
            };

            public static FieldProperty DeduplicatedData = new FieldProperty
            {
                Name = "DeduplicatedData",
                FullName = string.Format("{0}.{1}", TableName, "DeduplicatedData"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// DedupEnabled is Text here and in ProtectedVmDataSize.
            /// </summary>
            public static FieldProperty DedupEnabled = new FieldProperty
            {
                Name = "DedupEnabled",
                FullName = string.Format("{0}.{1}", TableName, "DedupEnabled"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Follows the declaration order above. Each entry must be declared earlier in the
            /// class, or it is still null when this list is built.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate, OperationType, ClusterId, VirtualMachineSystemId, OriginalData, CompressedData, DeduplicatedData, DedupEnabled
            };
        }


        /// <summary>
        /// Five columns and no RecordDate. OperationType, ClusterId and VirtualMachineSystemId are
        /// NotNull, while StartTime and EndTime are Integer with NotNull unset.
        /// </summary>
        public static class DurationRange
        {
            public static string TableName = "DurationRange";

            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            /// <summary>
            /// Integer, like RecordDate in the other tables; EndTime below has the same type and
            /// settings.
            /// </summary>
            public static FieldProperty StartTime = new FieldProperty
            {
                Name = "StartTime",
                FullName = string.Format("{0}.{1}", TableName, "StartTime"),
                FieldType = DataType.Integer
            };

            public static FieldProperty EndTime = new FieldProperty
            {
                Name = "EndTime",
                FullName = string.Format("{0}.{1}", TableName, "EndTime"),
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Five entries, in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                OperationType, ClusterId, VirtualMachineSystemId, StartTime, EndTime
            };
        }

        /// <summary>
        /// Six columns. The first four are the same NotNull leading columns as in DataTransfered,
        /// followed by a single size column, ProtectedDataSize, and DedupEnabled.
        /// </summary>
        public static class ProtectedVmDataSize
        {
            public static string TableName = "ProtectedVmDataSize";

            public static FieldProperty RecordDate = new FieldProperty
            {
                Name = "RecordDate",
                FullName = string.Format("{0}.{1}", TableName, "RecordDate"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            /// <summary>
            /// Name and FullName carry the same column word here. Code that builds SQL from one
            /// of them gets the same column as code using the other.
            /// </summary>
            public static FieldProperty ProtectedDataSize = new FieldProperty
            {
                Name = "ProtectedDataSize",
                FullName = string.Format("{0}.{1}", TableName, "ProtectedDataSize"),
                FieldType = DataType.Text
            };

            public static FieldProperty DedupEnabled = new FieldProperty
            {
                Name = "DedupEnabled",
                FullName = string.Format("{0}.{1}", TableName, "DedupEnabled"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Six entries, with ProtectedDataSize and DedupEnabled last, matching their
            /// declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate, OperationType, ClusterId, VirtualMachineSystemId, ProtectedDataSize, DedupEnabled
            };
        }


        /// <summary>
        /// Twelve columns. VirtualMachineDbId, JobId, OperationType, SubOperationType and JobResult
        /// are NotNull, and the other seven leave it unset.
        /// </summary>
        public static class ChartsJobHistory
        {
            public static string TableName = "ChartsJobHistory";
            /// <summary>
            /// The index name is a plain literal. Unlike FullName it is not built from TableName,
            /// so renaming the table or the TimeStartedTicks column leaves this string as it is.
            /// </summary>
            public static string TimeStartedTicksIndexName = "IDX_ChartsJobHistory_TimeStartedTicks";

            public static FieldProperty VirtualMachineDbId = new FieldProperty
            {
                Name = "VirtualMachineDbId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineDbId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty JobId = new FieldProperty
            {
                Name = "JobId",
                FullName = string.Format("{0}.{1}", TableName, "JobId"),
                FieldType = DataType.Integer,
                NotNull = true
            };

            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty SubOperationType = new FieldProperty
            {
                Name = "SubOperationType",
                FullName = string.Format("{0}.{1}", TableName, "SubOperationType"),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty HasWarnings = new FieldProperty
            {
                Name = "HasWarnings",
                FullName = string.Format("{0}.{1}", TableName, "HasWarnings"),
                FieldType = DataType.Text
            };

            public static FieldProperty JobResult = new FieldProperty
            {
                Name = "JobResult",
                FullName = string.Format("{0}.{1}", TableName, "JobResult"),
                FieldType = DataType.Text,
                NotNull = true
            };

            /// <summary>
            /// The start time spans four columns: TimeStartedUtc and TimeStartedTz are Integer,
            /// while TimeStartedOffset and TimeStartedTicks are Text.
            /// </summary>
            public static FieldProperty TimeStartedUtc = new FieldProperty
            {
                Name = "TimeStartedUtc",
                FullName = string.Format("{0}.{1}", TableName, "TimeStartedUtc"),
                FieldType = DataType.Integer
            };

            public static FieldProperty TimeStartedTz = new FieldProperty
            {
                Name = "TimeStartedTz",
                FullName = string.Format("{0}.{1}", TableName, "TimeStartedTz"),
                FieldType = DataType.Integer
            };

            public static FieldProperty TimeStartedOffset = new FieldProperty
            {
                Name = "TimeStartedOffset",
                FullName = string.Format("{0}.{1}", TableName, "TimeStartedOffset"),
                FieldType = DataType.Text
            };

            public static FieldProperty TimeStartedTicks = new FieldProperty
            {
                Name = "TimeStartedTicks",
                FullName = string.Format("{0}.{1}", TableName, "TimeStartedTicks"),
                FieldType = DataType.Text
            };

            public static FieldProperty TotalDuration = new FieldProperty
            {
                Name = "TotalDuration",
                FullName = string.Format("{0}.{1}", TableName, "TotalDuration"),
                FieldType = DataType.Text
            };

            public static FieldProperty ReplicationFlags = new FieldProperty
            {
                Name = "ReplicationFlags",
                FullName = string.Format("{0}.{1}", TableName, "ReplicationFlags"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Twelve entries in declaration order, with the four TimeStarted columns kept together
            /// after JobResult.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineDbId, JobId, OperationType, SubOperationType, HasWarnings, JobResult,
                TimeStartedUtc, TimeStartedTz, TimeStartedOffset, TimeStartedTicks, TotalDuration, ReplicationFlags
            };
        }
    }
}
