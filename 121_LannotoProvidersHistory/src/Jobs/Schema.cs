/*
 * Describes the columns of a job-archive store as static descriptors. There is one nested class
 * per table or view, each holding a name string and one FieldProperty per column, and the two
 * tables also hold a Fields collection. Each descriptor's FullName is built once, during static
 * initialization, by joining the owning table or view name and the column name with a dot. Callers
 * can therefore pick either the bare Name or the qualified FullName. ArchivedJob is a wide table
 * keyed by a text id, ArchivedJobFile is a narrow table with a text column named as a reference to
 * it, and the view repeats four ArchivedJob column names under its own prefix.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.Jobs
{
    /// <summary>
    /// Only a grouping container: it has no members of its own, and all column data lives in the
    /// nested classes, which are reached as Schema.ArchivedJob, Schema.ArchivedJobFile and
    /// Schema.SourceBackupLocationTimeStartedView.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Column set of the ArchivedJob table, with 65 FieldProperty descriptors, each also listed
        /// in Fields. Every column is typed either Text or IntNoNull. Numbers, counts and flag-like
        /// values all use IntNoNull, and ids, names, timestamps and JSON payloads all use Text.
        /// </summary>
        public static class ArchivedJob
        {
            /// <summary>
            /// Must stay declared above the FieldProperty fields, because C# runs static field
            /// initializers in textual order. If it were moved below them, every FullName would be
            /// formatted while TableName is still null, and string.Format would yield ".RowId" and
            /// so on. It is a plain static field, not const or readonly, so assigning a new value
            /// later leaves the FullName strings already built unchanged.
            /// </summary>
            public static string TableName = "ArchivedJob";
            
            /// <summary>
            /// Integer row number that is not marked as a key. For example, its FullName formats to
            /// "ArchivedJob.RowId", while Name stays "RowId".
            /// </summary>
            public static FieldProperty RowId = new FieldProperty { Name = "RowId", FullName = string.Format("{0}.{1}", TableName, "RowId"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// The only column in ArchivedJob with PrimaryKey set, so rows are identified by this
            /// text id rather than by RowId. ArchivedJobFile.ArchivedJobFk uses the same Text type.
            /// </summary>
            public static FieldProperty ArchivedJobId = new FieldProperty { Name = "ArchivedJobId", FullName = string.Format("{0}.{1}", TableName, "ArchivedJobId"), FieldType = DataType.Text, PrimaryKey = true };
            public static FieldProperty JobId = new FieldProperty { Name = "JobId", FullName = string.Format("{0}.{1}", TableName, "JobId"), FieldType = DataType.Text };
            public static FieldProperty JobGroupId = new FieldProperty { Name = "JobGroupId", FullName = string.Format("{0}.{1}", TableName, "JobGroupId"), FieldType = DataType.Text };
            public static FieldProperty ClusterId = new FieldProperty { Name = "ClusterId", FullName = string.Format("{0}.{1}", TableName, "ClusterId"), FieldType = DataType.Text };
            /// <summary>
            /// Source and destination sides are mirrored column for column. Each side has four
            /// backup-location columns (Id, Name, Type, Details), five host columns (Id, Type,
            /// Name, Label, Address) and three virtual-machine columns (DbId, SystemId, VmName). A
            /// change to one side's set usually needs the matching change on the other side and in
            /// Fields.
            /// </summary>
            public static FieldProperty SourceBackupLocationId = new FieldProperty { Name = "SourceBackupLocationId", FullName = string.Format("{0}.{1}", TableName, "SourceBackupLocationId"), FieldType = DataType.Text };
            public static FieldProperty SourceBackupLocationName = new FieldProperty { Name = "SourceBackupLocationName", FullName = string.Format("{0}.{1}", TableName, "SourceBackupLocationName"), FieldType = DataType.Text };
            public static FieldProperty SourceBackupLocationType = new FieldProperty { Name = "SourceBackupLocationType", FullName = string.Format("{0}.{1}", TableName, "SourceBackupLocationType"), FieldType = DataType.Text };
            public static FieldProperty SourceBackupLocationDetails = new FieldProperty { Name = "SourceBackupLocationDetails", FullName = string.Format("{0}.{1}", TableName, "SourceBackupLocationDetails"), FieldType = DataType.Text };
            /// <summary>
            /// Destination counterpart of the four SourceBackupLocation columns above, in the same
            /// order and with the same Text types.
            /// </summary>
            public static FieldProperty DestinationBackupLocationId = new FieldProperty { Name = "DestinationBackupLocationId", FullName = string.Format("{0}.{1}", TableName, "DestinationBackupLocationId"), FieldType = DataType.Text };
            public static FieldProperty DestinationBackupLocationName = new FieldProperty { Name = "DestinationBackupLocationName", FullName = string.Format("{0}.{1}", TableName, "DestinationBackupLocationName"), FieldType = DataType.Text };
            public static FieldProperty DestinationBackupLocationType = new FieldProperty { Name = "DestinationBackupLocationType", FullName = string.Format("{0}.{1}", TableName, "DestinationBackupLocationType"), FieldType = DataType.Text };
            public static FieldProperty DestinationBackupLocationDetails = new FieldProperty { Name = "DestinationBackupLocationDetails", FullName = string.Format("{0}.{1}", TableName, "DestinationBackupLocationDetails"), FieldType = DataType.Text };
            /// <summary>
            /// Even the host type is stored as Text here, unlike the operation and trigger codes
            /// further down, which are integers.
            /// </summary>
            public static FieldProperty SourceHostId = new FieldProperty { Name = "SourceHostId", FullName = string.Format("{0}.{1}", TableName, "SourceHostId"), FieldType = DataType.Text };
            public static FieldProperty SourceHostType = new FieldProperty { Name = "SourceHostType", FullName = string.Format("{0}.{1}", TableName, "SourceHostType"), FieldType = DataType.Text };
            public static FieldProperty SourceHostName = new FieldProperty { Name = "SourceHostName", FullName = string.Format("{0}.{1}", TableName, "SourceHostName"), FieldType = DataType.Text };
            public static FieldProperty SourceHostLabel = new FieldProperty { Name = "SourceHostLabel", FullName = string.Format("{0}.{1}", TableName, "SourceHostLabel"), FieldType = DataType.Text };
            public static FieldProperty SourceHostAddress = new FieldProperty { Name = "SourceHostAddress", FullName = string.Format("{0}.{1}", TableName, "SourceHostAddress"), FieldType = DataType.Text };
            public static FieldProperty DestinationHostId = new FieldProperty { Name = "DestinationHostId", FullName = string.Format("{0}.{1}", TableName, "DestinationHostId"), FieldType = DataType.Text };
            public static FieldProperty DestinationHostType = new FieldProperty { Name = "DestinationHostType", FullName = string.Format("{0}.{1}", TableName, "DestinationHostType"), FieldType = DataType.Text };
            public static FieldProperty DestinationHostName = new FieldProperty { Name = "DestinationHostName", FullName = string.Format("{0}.{1}", TableName, "DestinationHostName"), FieldType = DataType.Text };
            public static FieldProperty DestinationHostLabel = new FieldProperty { Name = "DestinationHostLabel", FullName = string.Format("{0}.{1}", TableName, "DestinationHostLabel"), FieldType = DataType.Text };
            public static FieldProperty DestinationHostAddress = new FieldProperty { Name = "DestinationHostAddress", FullName = string.Format("{0}.{1}", TableName, "DestinationHostAddress"), FieldType = DataType.Text };
            /// <summary>
            /// Each virtual machine is recorded under two separate text identifiers, DbId and
            /// SystemId. The view below exposes only the SystemId form, through its
            /// SourceVirtualMachineSystemId column.
            /// </summary>
            public static FieldProperty SourceVirtualMachineDbId = new FieldProperty { Name = "SourceVirtualMachineDbId", FullName = string.Format("{0}.{1}", TableName, "SourceVirtualMachineDbId"), FieldType = DataType.Text };
            public static FieldProperty SourceVirtualMachineSystemId = new FieldProperty { Name = "SourceVirtualMachineSystemId", FullName = string.Format("{0}.{1}", TableName, "SourceVirtualMachineSystemId"), FieldType = DataType.Text };
            public static FieldProperty SourceVmName = new FieldProperty { Name = "SourceVmName", FullName = string.Format("{0}.{1}", TableName, "SourceVmName"), FieldType = DataType.Text };
            public static FieldProperty DestinationVirtualMachineDbId = new FieldProperty { Name = "DestinationVirtualMachineDbId", FullName = string.Format("{0}.{1}", TableName, "DestinationVirtualMachineDbId"), FieldType = DataType.Text };
            public static FieldProperty DestinationVirtualMachineSystemId = new FieldProperty { Name = "DestinationVirtualMachineSystemId", FullName = string.Format("{0}.{1}", TableName, "DestinationVirtualMachineSystemId"), FieldType = DataType.Text };
            public static FieldProperty DestinationVmName = new FieldProperty { Name = "DestinationVmName", FullName = string.Format("{0}.{1}", TableName, "DestinationVmName"), FieldType = DataType.Text };
            public static FieldProperty UserId = new FieldProperty { Name = "UserId", FullName = string.Format("{0}.{1}", TableName, "UserId"), FieldType = DataType.Text };
            public static FieldProperty UserName = new FieldProperty { Name = "UserName", FullName = string.Format("{0}.{1}", TableName, "UserName"), FieldType = DataType.Text };
            /// <summary>
            /// Operation, sub-operation, secondary operation and trigger are stored as non-null
            /// integers. Nothing in this schema restricts which integer values are allowed.
            /// </summary>
            public static FieldProperty JobOperationType = new FieldProperty { Name = "JobOperationType", FullName = string.Format("{0}.{1}", TableName, "JobOperationType"), FieldType = DataType.IntNoNull };
            public static FieldProperty JobSubOperationType = new FieldProperty { Name = "JobSubOperationType", FullName = string.Format("{0}.{1}", TableName, "JobSubOperationType"), FieldType = DataType.IntNoNull };
            public static FieldProperty SecondaryOperation = new FieldProperty { Name = "SecondaryOperation", FullName = string.Format("{0}.{1}", TableName, "SecondaryOperation"), FieldType = DataType.IntNoNull };
            public static FieldProperty TriggerType = new FieldProperty { Name = "TriggerType", FullName = string.Format("{0}.{1}", TableName, "TriggerType"), FieldType = DataType.IntNoNull };
            public static FieldProperty FirstBackup = new FieldProperty { Name = "FirstBackup", FullName = string.Format("{0}.{1}", TableName, "FirstBackup"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// Each time point (scheduled, started, ended) is spread over three columns: a Text
            /// value, a Text time-zone column and an IntNoNull offset column. A reader that
            /// rebuilds a full moment needs all three of its columns.
            /// </summary>
            public static FieldProperty TimeScheduled = new FieldProperty { Name = "TimeScheduled", FullName = string.Format("{0}.{1}", TableName, "TimeScheduled"), FieldType = DataType.Text };
            public static FieldProperty TimeScheduledTz = new FieldProperty { Name = "TimeScheduledTz", FullName = string.Format("{0}.{1}", TableName, "TimeScheduledTz"), FieldType = DataType.Text };
            public static FieldProperty TimeScheduledOffset = new FieldProperty { Name = "TimeScheduledOffset", FullName = string.Format("{0}.{1}", TableName, "TimeScheduledOffset"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// Typed as plain Text, so the JSON shape of the parameters is not checked by the
            /// column definition. The same holds for JsonErrors.
            /// </summary>
            public static FieldProperty JsonParameters = new FieldProperty { Name = "JsonParameters", FullName = string.Format("{0}.{1}", TableName, "JsonParameters"), FieldType = DataType.Text };
            public static FieldProperty TimeStarted = new FieldProperty { Name = "TimeStarted", FullName = string.Format("{0}.{1}", TableName, "TimeStarted"), FieldType = DataType.Text };
            public static FieldProperty TimeStartedTz = new FieldProperty { Name = "TimeStartedTz", FullName = string.Format("{0}.{1}", TableName, "TimeStartedTz"), FieldType = DataType.Text };
            public static FieldProperty TimeStartedOffset = new FieldProperty { Name = "TimeStartedOffset", FullName = string.Format("{0}.{1}", TableName, "TimeStartedOffset"), FieldType = DataType.IntNoNull };
            public static FieldProperty TimeEnded = new FieldProperty { Name = "TimeEnded", FullName = string.Format("{0}.{1}", TableName, "TimeEnded"), FieldType = DataType.Text };
            public static FieldProperty TimeEndedTz = new FieldProperty { Name = "TimeEndedTz", FullName = string.Format("{0}.{1}", TableName, "TimeEndedTz"), FieldType = DataType.Text };
            public static FieldProperty TimeEndedOffset = new FieldProperty { Name = "TimeEndedOffset", FullName = string.Format("{0}.{1}", TableName, "TimeEndedOffset"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// Both durations are non-null integers, and the schema records no unit for them. Code
            /// reading them has to agree with the writer on the unit used.
            /// </summary>
            public static FieldProperty ActiveDuration = new FieldProperty { Name = "ActiveDuration", FullName = string.Format("{0}.{1}", TableName, "ActiveDuration"), FieldType = DataType.IntNoNull };
            public static FieldProperty TotalDuration = new FieldProperty { Name = "TotalDuration", FullName = string.Format("{0}.{1}", TableName, "TotalDuration"), FieldType = DataType.IntNoNull };
            public static FieldProperty JobResult = new FieldProperty { Name = "JobResult", FullName = string.Format("{0}.{1}", TableName, "JobResult"), FieldType = DataType.IntNoNull };
            public static FieldProperty JsonErrors = new FieldProperty { Name = "JsonErrors", FullName = string.Format("{0}.{1}", TableName, "JsonErrors"), FieldType = DataType.Text };
            /// <summary>
            /// Size and count totals are all IntNoNull. The schema keeps no separate wide or
            /// unsigned numeric type for them.
            /// </summary>
            public static FieldProperty OriginalSizeProcessed = new FieldProperty { Name = "OriginalSizeProcessed", FullName = string.Format("{0}.{1}", TableName, "OriginalSizeProcessed"), FieldType = DataType.IntNoNull };
            public static FieldProperty TreatedSizeProcessed = new FieldProperty { Name = "TreatedSizeProcessed", FullName = string.Format("{0}.{1}", TableName, "TreatedSizeProcessed"), FieldType = DataType.IntNoNull };
            public static FieldProperty FilesProcessedCount = new FieldProperty { Name = "FilesProcessedCount", FullName = string.Format("{0}.{1}", TableName, "FilesProcessedCount"), FieldType = DataType.IntNoNull };
            public static FieldProperty TotalSize = new FieldProperty { Name = "TotalSize", FullName = string.Format("{0}.{1}", TableName, "TotalSize"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// Deleted and HasWarnings are yes/no style values held as IntNoNull, since no boolean
            /// DataType appears anywhere in this schema.
            /// </summary>
            public static FieldProperty Deleted = new FieldProperty { Name = "Deleted", FullName = string.Format("{0}.{1}", TableName, "Deleted"), FieldType = DataType.IntNoNull };
            public static FieldProperty HasWarnings = new FieldProperty { Name = "HasWarnings", FullName = string.Format("{0}.{1}", TableName, "HasWarnings"), FieldType = DataType.IntNoNull };
            /// <summary>
            /// LicenseKey is Text while SplaLicense on the next line is IntNoNull, so the two
            /// license columns are read and written with different field types.
            /// </summary>
            public static FieldProperty LicenseKey = new FieldProperty { Name = "LicenseKey", FullName = string.Format("{0}.{1}", TableName, "LicenseKey"), FieldType = DataType.Text };
            public static FieldProperty SplaLicense = new FieldProperty { Name = "SplaLicense", FullName = string.Format("{0}.{1}", TableName, "SplaLicense"), FieldType = DataType.IntNoNull };
            public static FieldProperty TotalVmSourceSize = new FieldProperty { Name = "TotalVmSourceSize", FullName = string.Format("{0}.{1}", TableName, "TotalVmSourceSize"), FieldType = DataType.IntNoNull };
            public static FieldProperty TotalLatestSize = new FieldProperty { Name = "TotalLatestSize", FullName = string.Format("{0}.{1}", TableName, "TotalLatestSize"), FieldType = DataType.IntNoNull };
            public static FieldProperty CbtBackupStatus = new FieldProperty { Name = "CbtBackupStatus", FullName = string.Format("{0}.{1}", TableName, "CbtBackupStatus"), FieldType = DataType.IntNoNull };
            public static FieldProperty CbtValidationStatus = new FieldProperty { Name = "CbtValidationStatus", FullName = string.Format("{0}.{1}", TableName, "CbtValidationStatus"), FieldType = DataType.IntNoNull };
            public static FieldProperty UncompressedWrittenData = new FieldProperty { Name = "UncompressedWrittenData", FullName = string.Format("{0}.{1}", TableName, "UncompressedWrittenData"), FieldType = DataType.IntNoNull };
            public static FieldProperty RealmId = new FieldProperty { Name = "RealmId", FullName = string.Format("{0}.{1}", TableName, "RealmId"), FieldType = DataType.Text };
            public static FieldProperty MigratedToV7 = new FieldProperty { Name = "MigratedToV7", FullName = string.Format("{0}.{1}", TableName, "MigratedToV7"), FieldType = DataType.IntNoNull };

            /// <summary>
            /// Lists every column declared above exactly once, in 65 entries. The order differs
            /// from the declaration order: UserId and UserName are declared after DestinationVmName
            /// but are listed after HasWarnings. Anything that walks Fields sees this list order.
            /// Because the list is built in a static initializer placed after all the descriptors,
            /// it holds the finished FieldProperty objects and not nulls.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                RowId,
                ArchivedJobId,
                JobId,
                JobGroupId,
                ClusterId,
                SourceBackupLocationId,
                SourceBackupLocationName,
                SourceBackupLocationType,
                SourceBackupLocationDetails,
                DestinationBackupLocationId,
                DestinationBackupLocationName,
                DestinationBackupLocationType,
                DestinationBackupLocationDetails,
                SourceHostId,
                SourceHostType,
                SourceHostName,
                SourceHostLabel,
                SourceHostAddress,
                DestinationHostId,
                DestinationHostType,
                DestinationHostName,
                DestinationHostLabel,
                DestinationHostAddress,
                SourceVirtualMachineDbId,
                SourceVirtualMachineSystemId,
                SourceVmName,
                DestinationVirtualMachineDbId,
                DestinationVirtualMachineSystemId,
                DestinationVmName,
                JobOperationType,
                JobSubOperationType,
                SecondaryOperation,
                TriggerType,
                FirstBackup,
                TimeScheduled,
                TimeScheduledTz,
                TimeScheduledOffset,
                JsonParameters,
                TimeStarted,
                TimeStartedTz,
                TimeStartedOffset,
                TimeEnded,
                TimeEndedTz,
                TimeEndedOffset,
                ActiveDuration,
                TotalDuration,
                JobResult,
                JsonErrors,
                OriginalSizeProcessed,
                TreatedSizeProcessed,
                FilesProcessedCount,
                TotalSize,
                Deleted,
                HasWarnings,
                UserId,
                UserName,
                LicenseKey,
                SplaLicense,
                TotalVmSourceSize,
                TotalLatestSize,
                CbtBackupStatus,
                CbtValidationStatus,
                UncompressedWrittenData,
                RealmId,
                MigratedToV7
            };
        }

        /// <summary>
        /// Column set of the ArchivedJobFile table, five descriptors, all also listed in Fields in
        /// declaration order. It follows the same pattern as ArchivedJob: a TableName, then
        /// descriptors whose FullName uses that name.
        /// </summary>
        public static class ArchivedJobFile
        {
            /// <summary>
            /// As in ArchivedJob, this has to come before the descriptors, or each FullName would
            /// start with an empty table part.
            /// </summary>
            public static string TableName = "ArchivedJobFile";

            /// <summary>
            /// The only primary-key column in this table, stored as Text like ArchivedJob's key.
            /// </summary>
            public static FieldProperty ArchivedJobFileId = new FieldProperty { Name = "ArchivedJobFileId", FullName = string.Format("{0}.{1}", TableName, "ArchivedJobFileId"), FieldType = DataType.Text, PrimaryKey = true };
            /// <summary>
            /// Text column named as a link to an archived job. It has the same type as
            /// ArchivedJob.ArchivedJobId, but only that matching type is set here: no constraint or
            /// relation is declared in this schema.
            /// </summary>
            public static FieldProperty ArchivedJobFk = new FieldProperty { Name = "ArchivedJobFk", FullName = string.Format("{0}.{1}", TableName, "ArchivedJobFk"), FieldType = DataType.Text };
            public static FieldProperty SourceFilePath = new FieldProperty { Name = "SourceFilePath", FullName = string.Format("{0}.{1}", TableName, "SourceFilePath"), FieldType = DataType.Text };
            public static FieldProperty DestinationFilePath = new FieldProperty { Name = "DestinationFilePath", FullName = string.Format("{0}.{1}", TableName, "DestinationFilePath"), FieldType = DataType.Text };
            /// <summary>
            /// Integer code for each file row. No allowed values are fixed by this schema.
            /// </summary>
            public static FieldProperty ActionCode = new FieldProperty { Name = "ActionCode", FullName = string.Format("{0}.{1}", TableName, "ActionCode"), FieldType = DataType.IntNoNull };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                ArchivedJobFileId,
                ArchivedJobFk,
                SourceFilePath,
                DestinationFilePath,
                ActionCode
            };
        }

        /// <summary>
        /// Descriptor for a view rather than a table. It has a ViewName instead of a TableName, no
        /// primary-key column and no Fields collection, so code that iterates Fields cannot reach
        /// these four columns.
        /// </summary>
        public static class SourceBackupLocationTimeStartedView
        {
            /// <summary>
            /// Declared first for the same initialization-order reason as TableName above, because
            /// all four FullName strings below are built from it.
            /// </summary>
            public static string ViewName = "SourceBackupLocationTimeStartedView";
            
            /// <summary>
            /// These column names repeat ones in ArchivedJob, but the FullName prefix keeps them
            /// apart. For example, "SourceBackupLocationTimeStartedView.ClusterId" versus
            /// "ArchivedJob.ClusterId".
            /// </summary>
            public static FieldProperty ClusterId = new FieldProperty { Name = "ClusterId", FullName = string.Format("{0}.{1}", ViewName, "ClusterId"), FieldType = DataType.Text };
            public static FieldProperty SourceBackupLocationId = new FieldProperty { Name = "SourceBackupLocationId", FullName = string.Format("{0}.{1}", ViewName, "SourceBackupLocationId"), FieldType = DataType.Text };
            public static FieldProperty SourceVirtualMachineSystemId = new FieldProperty { Name = "SourceVirtualMachineSystemId", FullName = string.Format("{0}.{1}", ViewName, "SourceVirtualMachineSystemId"), FieldType = DataType.Text };
            /// <summary>
            /// The view exposes TimeStarted as Text without the TimeStartedTz and TimeStartedOffset
            /// columns that accompany it in ArchivedJob.
            /// </summary>
            public static FieldProperty TimeStarted = new FieldProperty { Name = "TimeStarted", FullName = string.Format("{0}.{1}", ViewName, "TimeStarted"), FieldType = DataType.Text };
        }
    }
}
