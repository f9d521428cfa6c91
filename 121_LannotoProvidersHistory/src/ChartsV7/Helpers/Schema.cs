/*
 * Describes five database tables as static column descriptors. Each nested class holds a table
 * name string, one FieldProperty per column and a Fields list that gathers those descriptors in a
 * fixed order. Every descriptor carries a bare Name, a table-qualified FullName, the type
 * DataType.Integer and a NotNull flag. All values are built once by static field initializers, and
 * FullName is formatted from TableName and the column text as "Table.Column". There are no
 * methods; callers read the fields directly, so the order of declarations inside each nested class
 * is what makes the values come out right.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.ChartsV7.Helpers
{
    /// <summary>
    /// Holds only nested static classes, one per table, and keeps no state of its own. Each nested
    /// class runs its own field initializers before its fields are first read, independently of the
    /// others.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Has two non-nullable columns, RecordDate and BackupLocationDbId. The five columns after
        /// them are nullable integers.
        /// </summary>
        public static class BackupFolderSize
        {
            /// <summary>
            /// Must stay the first field in the class. Static field initializers run in textual
            /// order, so descriptors declared above it would read TableName as null. string.Format
            /// renders a null argument as an empty string, which would make RecordDate's FullName
            /// ".RecordDate" instead of "BackupFolderSize.RecordDate". The field is public and not
            /// readonly, but assigning it later does not rewrite FullName strings that were already
            /// formatted.
            /// </summary>
            public static string TableName = "BackupFolderSize";
            /// <summary>
            /// FullName evaluates to "BackupFolderSize.RecordDate", while Name stays "RecordDate".
            /// This column is non-nullable like BackupLocationDbId.
            /// </summary>
            public static FieldProperty RecordDate = new FieldProperty
            {
                Name = "RecordDate",
                FullName = string.Format("{0}.{1}", TableName, "RecordDate"),
                FieldType = DataType.Integer,
                NotNull = true
            };
            /// <summary>
            /// Second of the two columns in this table with NotNull set to true. Every other column
            /// in the class allows nulls.
            /// </summary>
            public static FieldProperty BackupLocationDbId = new FieldProperty
            {
                Name = "BackupLocationDbId",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationDbId"),
                FieldType = DataType.Integer,
                NotNull = true
            };
            /// <summary>
            /// First of the five nullable size and space columns. Each one follows the same
            /// pattern: Name is the bare column text and FullName prefixes it with
            /// "BackupFolderSize.".
            /// </summary>
            public static FieldProperty BackupFolderSizeLatest = new FieldProperty
            {
                Name = "BackupFolderSizeLatest",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeLatest"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty BackupFolderSizeOldVersions = new FieldProperty
            {
                Name = "BackupFolderSizeOldVersions",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeOldVersions"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty BackupFolderSizeObsolete = new FieldProperty
            {
                Name = "BackupFolderSizeObsolete",
                FullName = string.Format("{0}.{1}", TableName, "BackupFolderSizeObsolete"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Nullable like the three size columns above it, and typed DataType.Integer like every
            /// column in this file.
            /// </summary>
            public static FieldProperty FreeSpace = new FieldProperty
            {
                Name = "FreeSpace",
                FullName = string.Format("{0}.{1}", TableName, "FreeSpace"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty DiskSize = new FieldProperty
            {
                Name = "DiskSize",
                FullName = string.Format("{0}.{1}", TableName, "DiskSize"),
                FieldType = DataType.Integer,
                NotNull = false
            };

            /// <summary>
            /// Must be declared after every descriptor it lists. If it were moved above them, its
            /// initializer would read fields that are still null, and the list would hold null
            /// entries. It is exposed as IEnumerable but built as a List, and anyone enumerating it
            /// sees the seven columns in exactly this order. The trailing comma after DiskSize is
            /// allowed by C# collection initializers and adds no entry.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate,
                BackupLocationDbId,
                BackupFolderSizeLatest,
                BackupFolderSizeOldVersions,
                BackupFolderSizeObsolete,
                FreeSpace,
                DiskSize,
            };
        }

        /// <summary>
        /// Has four non-nullable columns, RecordDate, OperationType, ClusterId and
        /// VirtualMachineSystemId, followed by four nullable integer columns. Duration and
        /// ProtectedVmDataSize repeat the same four leading columns under their own table name.
        /// </summary>
        public static class DataTransfered
        {
            /// <summary>
            /// Must precede the descriptors below for the same initialization-order reason as in
            /// BackupFolderSize. For example, OperationType's FullName comes out as
            /// "DataTransfered.OperationType".
            /// </summary>
            public static string TableName = "DataTransfered";
            public static FieldProperty RecordDate = new FieldProperty
            {
                Name = "RecordDate",
                FullName = string.Format("{0}.{1}", TableName, "RecordDate"),
                FieldType = DataType.Integer,
                NotNull = true
            };
            /// <summary>
            /// Duration, DurationRange and ProtectedVmDataSize each have a column with the same
            /// Name. This descriptor is a separate object whose FullName carries this table's
            /// prefix.
            /// </summary>
            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Integer,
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
            /// First of the four nullable columns in this table. Rows may leave it empty even
            /// though the four columns above are required.
            /// </summary>
            public static FieldProperty OriginalData = new FieldProperty
            {
                Name = "OriginalData",
                FullName = string.Format("{0}.{1}", TableName, "OriginalData"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty CompressedData = new FieldProperty
            {
                Name = "CompressedData",
                FullName = string.Format("{0}.{1}", TableName, "CompressedData"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty DeduplicatedData = new FieldProperty
            {
                Name = "DeduplicatedData",
                FullName = string.Format("{0}.{1}", TableName, "DeduplicatedData"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Declared as DataType.Integer like every other column, so a flag-like value here is
            /// carried as a number, not a boolean. ProtectedVmDataSize has a separate DedupEnabled
            /// descriptor with the same Name.
            /// </summary>
            public static FieldProperty DedupEnabled = new FieldProperty
            {
                Name = "DedupEnabled",
                FullName = string.Format("{0}.{1}", TableName, "DedupEnabled"),
                FieldType = DataType.Integer,
                NotNull = false
            };

            /// <summary>
            /// Lists all eight descriptors in declaration order, with the four non-nullable columns
            /// first. It must stay below the fields it references, or those entries would be null
            /// when the list is built.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate,
                OperationType,
                ClusterId,
                VirtualMachineSystemId,
                OriginalData,
                CompressedData,
                DeduplicatedData,
                DedupEnabled,
            };
        }

        /// <summary>
        /// The largest table in the file, with 28 columns in all. It starts with the same four
        /// non-nullable columns as DataTransfered, followed by 24 nullable integer columns named
        /// HourZero through HourTwentyThree.
        /// </summary>
        public static class Duration
        {
            /// <summary>
            /// Declared before every descriptor so their FullName values read
            /// "Duration.&lt;column&gt;" and not ".&lt;column&gt;".
            /// </summary>
            public static string TableName = "Duration";
            /// <summary>
            /// FullName evaluates to "Duration.RecordDate". It is one of the four non-nullable
            /// columns in this table.
            /// </summary>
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
                FieldType = DataType.Integer,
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
            /// Starts the run of 24 nullable hour columns. Each one repeats this shape, with
            /// FullName built as "Duration." plus the column text; for example, this one gives
            /// "Duration.HourZero".
            /// </summary>
            public static FieldProperty HourZero = new FieldProperty
            {
                Name = "HourZero",
                FullName = string.Format("{0}.{1}", TableName, "HourZero"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourOne = new FieldProperty
            {
                Name = "HourOne",
                FullName = string.Format("{0}.{1}", TableName, "HourOne"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourTwo = new FieldProperty
            {
                Name = "HourTwo",
                FullName = string.Format("{0}.{1}", TableName, "HourTwo"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourThree = new FieldProperty
            {
                Name = "HourThree",
                FullName = string.Format("{0}.{1}", TableName, "HourThree"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourFour = new FieldProperty
            {
                Name = "HourFour",
                FullName = string.Format("{0}.{1}", TableName, "HourFour"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourFive = new FieldProperty
            {
                Name = "HourFive",
                FullName = string.Format("{0}.{1}", TableName, "HourFive"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourSix = new FieldProperty
            {
                Name = "HourSix",
                FullName = string.Format("{0}.{1}", TableName, "HourSix"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourSeven = new FieldProperty
            {
                Name = "HourSeven",
                FullName = string.Format("{0}.{1}", TableName, "HourSeven"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourEight = new FieldProperty
            {
                Name = "HourEight",
                FullName = string.Format("{0}.{1}", TableName, "HourEight"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourNine = new FieldProperty
            {
                Name = "HourNine",
                FullName = string.Format("{0}.{1}", TableName, "HourNine"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourTen = new FieldProperty
            {
                Name = "HourTen",
                FullName = string.Format("{0}.{1}", TableName, "HourTen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourEleven = new FieldProperty
            {
                Name = "HourEleven",
                FullName = string.Format("{0}.{1}", TableName, "HourEleven"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Thirteenth of the hour columns. Nullable like the rest, with FullName
            /// "Duration.HourTwelve".
            /// </summary>
            public static FieldProperty HourTwelve = new FieldProperty
            {
                Name = "HourTwelve",
                FullName = string.Format("{0}.{1}", TableName, "HourTwelve"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourThirteen = new FieldProperty
            {
                Name = "HourThirteen",
                FullName = string.Format("{0}.{1}", TableName, "HourThirteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourFourteen = new FieldProperty
            {
                Name = "HourFourteen",
                FullName = string.Format("{0}.{1}", TableName, "HourFourteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourFifteen = new FieldProperty
            {
                Name = "HourFifteen",
                FullName = string.Format("{0}.{1}", TableName, "HourFifteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourSixteen = new FieldProperty
            {
                Name = "HourSixteen",
                FullName = string.Format("{0}.{1}", TableName, "HourSixteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourSeventeen = new FieldProperty
            {
                Name = "HourSeventeen",
                FullName = string.Format("{0}.{1}", TableName, "HourSeventeen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourEighteen = new FieldProperty
            {
                Name = "HourEighteen",
                FullName = string.Format("{0}.{1}", TableName, "HourEighteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourNineteen = new FieldProperty
            {
                Name = "HourNineteen",
                FullName = string.Format("{0}.{1}", TableName, "HourNineteen"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourTwenty = new FieldProperty
            {
                Name = "HourTewnty",
                FullName = string.Format("{0}.{1}", TableName, "HourTewnty"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourTwentyOne = new FieldProperty
            {
                Name = "HourTwentyOne",
                FullName = string.Format("{0}.{1}", TableName, "HourTwentyOne"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            public static FieldProperty HourTwentyTwo = new FieldProperty
            {
                Name = "HourTwentyTwo",
                FullName = string.Format("{0}.{1}", TableName, "HourTwentyTwo"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Last hour column and last descriptor in this table. The Fields list below ends with
            /// it.
            /// </summary>
            public static FieldProperty HourTwentyThree = new FieldProperty
            {
                Name = "HourTwentyThree",
                FullName = string.Format("{0}.{1}", TableName, "HourTwentyThree"),
                FieldType = DataType.Integer,
                NotNull = false
            };

            /// <summary>
            /// Holds 28 entries: the four non-nullable columns, then the hour columns from HourZero
            /// to HourTwentyThree. The position of an hour column in the list is its hour number
            /// plus four; for example, HourZero sits at index 4 and HourTwentyThree at index 27.
            /// Moving any declaration above changes nothing here, but reordering this list shifts
            /// those positions for every consumer that enumerates it.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate,

            OperationType,

            ClusterId,

            VirtualMachineSystemId,

            HourZero,

            HourOne,

            HourTwo,

            HourThree,

            HourFour,

            HourFive,

            HourSix,

            HourSeven,

            HourEight,

            HourNine,

            HourTen,

            HourEleven,

            HourTwelve,

            HourThirteen,

            HourFourteen,

            HourFifteen,

            HourSixteen,

            HourSeventeen,

            HourEighteen,

            HourNineteen,

            HourTwenty,

            HourTwentyOne,

            HourTwentyTwo,

            HourTwentyThree,
            };
        }

        /// <summary>
        /// The only table here without a RecordDate column. Its three non-nullable columns are
        /// OperationType, ClusterId and VirtualMachineSystemId, and StartTime and EndTime are
        /// nullable integers.
        /// </summary>
        public static class DurationRange
        {
            /// <summary>
            /// Keeps its place above the descriptors so each FullName starts with "DurationRange.".
            /// </summary>
            public static string TableName = "DurationRange";
            /// <summary>
            /// This is the first column of the table, because no RecordDate precedes it. FullName
            /// evaluates to "DurationRange.OperationType".
            /// </summary>
            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FullName = string.Format("{0}.{1}", TableName, "OperationType"),
                FieldType = DataType.Integer,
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
            /// Nullable and declared as DataType.Integer like every other column in the file.
            /// Nothing in this class pairs it with EndTime beyond their order in Fields.
            /// </summary>
            public static FieldProperty StartTime = new FieldProperty
            {
                Name = "StartTime",
                FullName = string.Format("{0}.{1}", TableName, "StartTime"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Also nullable, and listed right after StartTime in Fields.
            /// </summary>
            public static FieldProperty EndTime = new FieldProperty
            {
                Name = "EndTime",
                FullName = string.Format("{0}.{1}", TableName, "EndTime"),
                FieldType = DataType.Integer,
                NotNull = false
            };

            /// <summary>
            /// Five entries. Unlike the other four Fields lists, it begins with OperationType
            /// because this table declares no RecordDate. It must remain after the five descriptors
            /// so none of its entries is null.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                OperationType,
                ClusterId,
                VirtualMachineSystemId,
                StartTime,
                EndTime
            };
        }

        /// <summary>
        /// Has the same four non-nullable leading columns as DataTransfered and Duration, followed
        /// by the nullable ProtectedDataSize and DedupEnabled columns.
        /// </summary>
        public static class ProtectedVmDataSize
        {
            /// <summary>
            /// Must stay above the descriptors, so that, for example, VirtualMachineSystemId's
            /// FullName is "ProtectedVmDataSize.VirtualMachineSystemId".
            /// </summary>
            public static string TableName = "ProtectedVmDataSize";
            /// <summary>
            /// Non-nullable, with FullName "ProtectedVmDataSize.RecordDate". It heads this table's
            /// Fields list just as in BackupFolderSize, DataTransfered and Duration.
            /// </summary>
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
                FieldType = DataType.Integer,
                NotNull = true
            };
            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer,
                NotNull = true
            };
            /// <summary>
            /// Last of the four non-nullable columns in this table. The descriptors after it allow
            /// nulls.
            /// </summary>
            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer,
                NotNull = true
            };
            /// <summary>
            /// Name and FullName use the same column text here. Code that builds queries from Name
            /// will refer to "ProtectedDataSize", while code that uses FullName will refer to
            /// "ProtectedVmDataSize.ProtectedDataSize".
            /// </summary>
            public static FieldProperty ProtectedDataSize = new FieldProperty
            {
                Name = "ProtectedDataSize",
                FullName = string.Format("{0}.{1}", TableName, "ProtectedDataSize"),
                FieldType = DataType.Integer,
                NotNull = false
            };
            /// <summary>
            /// Shares its Name with DataTransfered.DedupEnabled, but it is a distinct object whose
            /// FullName is "ProtectedVmDataSize.DedupEnabled". Code that looks columns up by Name
            /// alone cannot tell the two apart without also checking the table.
            /// </summary>
            public static FieldProperty DedupEnabled = new FieldProperty
            {
                Name = "DedupEnabled",
                FullName = string.Format("{0}.{1}", TableName, "DedupEnabled"),
                FieldType = DataType.Integer,
                NotNull = false
            };

            /// <summary>
            /// Six entries in declaration order, ending with DedupEnabled. As in the other tables,
            /// it must be declared after every descriptor it lists so that no entry is null at
            /// initialization.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RecordDate,
                OperationType,
                ClusterId,
                VirtualMachineSystemId,
                ProtectedDataSize,
                DedupEnabled,
            };
        }
    }
}
