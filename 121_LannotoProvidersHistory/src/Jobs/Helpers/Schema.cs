/*
 * Describes the stored layout of archived job history as static metadata: each nested class names
 * one table or view and holds one FieldProperty per column with its bare name, table-qualified
 * name, storage type and, where set, a primary-key flag and a case-comparison mode. The two table
 * classes also gather their columns into a Fields sequence for code that works over a whole row
 * (ArchivedJob leaves out RowId), while the view class only exposes single columns. Every
 * qualified name is built from the class's TableName or ViewName while static fields initialize,
 * so the order of declarations inside each class matters.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Providers.History.Jobs.Helpers
{
    /// <summary>
    /// Holds no state of its own; every member lives in a nested class whose static fields are set
    /// up by that class's own type initializer, so touching ArchivedJob does not by itself
    /// initialize ArchivedJobFile or the view class.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Column metadata for the ArchivedJob table: 62 column descriptors are declared, of which
        /// 61 appear in Fields.
        /// </summary>
        public static class ArchivedJob
        {
            /// <summary>
            /// Every FullName initializer below reads TableName while the type initializer runs,
            /// and C# runs static field initializers in textual order; if this line moved below a
            /// column, that column's FullName would interpolate a null and come out as ".JobId".
            /// Because this is a plain static field and not a constant, reassigning it later
            /// changes no FullName already built.
            /// </summary>
            public static string TableName = "ArchivedJob";
            /// <summary>
            /// An Integer column that is declared first but left out of Fields, so code that walks
            /// Fields never meets RowId and must reference it by name; it has no PrimaryKey flag,
            /// which sits on ArchivedJobId instead.
            /// </summary>
            public static FieldProperty RowId = new FieldProperty
            {
                Name = "RowId",
                FullName = $"{TableName}.RowId",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// The only column in this class with PrimaryKey set, and it is Text rather than
            /// Integer; ArchivedJobFile.ArchivedJobFk uses the same Text type.
            /// </summary>
            public static FieldProperty ArchivedJobId = new FieldProperty
            {
                Name = "ArchivedJobId",
                FullName = $"{TableName}.ArchivedJobId",
                FieldType = DataType.Text,
                PrimaryKey = true
            };
            /// <summary>
            /// Worked example: with TableName set to "ArchivedJob", the interpolation gives
            /// FullName "ArchivedJob.JobId" while Name stays "JobId"; every other column follows
            /// the same pattern.
            /// </summary>
            public static FieldProperty JobId = new FieldProperty
            {
                Name = "JobId",
                FullName = $"{TableName}.JobId",
                FieldType = DataType.Text
            };
            public static FieldProperty JobGroupId = new FieldProperty
            {
                Name = "JobGroupId",
                FullName = $"{TableName}.JobGroupId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// ClusterId is also declared in the view class with the same Name; only FullName
            /// separates the two, "ArchivedJob.ClusterId" here against
            /// "SourceBackupLocationTimeStartedView.ClusterId" there.
            /// </summary>
            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = $"{TableName}.ClusterId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// The source backup location is described by four Text columns (id, name, type,
            /// details), and only the name column gets a CaseSensitivity setting.
            /// </summary>
            public static FieldProperty SourceBackupLocationId = new FieldProperty
            {
                Name = "SourceBackupLocationId",
                FullName = $"{TableName}.SourceBackupLocationId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// Across this table, the name, label and address Text columns are the ones given
            /// ComparisonMode.SqliteDefault; the id, type and details columns leave CaseSensitivity
            /// at whatever FieldProperty starts with.
            /// </summary>
            public static FieldProperty SourceBackupLocationName = new FieldProperty
            {
                Name = "SourceBackupLocationName",
                FullName = $"{TableName}.SourceBackupLocationName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty SourceBackupLocationType = new FieldProperty
            {
                Name = "SourceBackupLocationType",
                FullName = $"{TableName}.SourceBackupLocationType",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceBackupLocationDetails = new FieldProperty
            {
                Name = "SourceBackupLocationDetails",
                FullName = $"{TableName}.SourceBackupLocationDetails",
                FieldType = DataType.Text
            };
            /// <summary>
            /// The destination side mirrors the source side with one extra pool id column, giving
            /// five destination location columns against four source ones.
            /// </summary>
            public static FieldProperty DestinationBackupLocationPoolId = new FieldProperty
            {
                Name = "DestinationBackupLocationPoolId",
                FullName = $"{TableName}.DestinationBackupLocationPoolId",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationBackupLocationId = new FieldProperty
            {
                Name = "DestinationBackupLocationId",
                FullName = $"{TableName}.DestinationBackupLocationId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// Uses the same SqliteDefault comparison as the matching source name column, so names
            /// on both sides of a location compare alike.
            /// </summary>
            public static FieldProperty DestinationBackupLocationName = new FieldProperty
            {
                Name = "DestinationBackupLocationName",
                FullName = $"{TableName}.DestinationBackupLocationName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty DestinationBackupLocationType = new FieldProperty
            {
                Name = "DestinationBackupLocationType",
                FullName = $"{TableName}.DestinationBackupLocationType",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationBackupLocationDetails = new FieldProperty
            {
                Name = "DestinationBackupLocationDetails",
                FullName = $"{TableName}.DestinationBackupLocationDetails",
                FieldType = DataType.Text
            };
            /// <summary>
            /// Host columns come in matching source and destination groups of five: id and type
            /// with no comparison mode, then name, label and address with SqliteDefault.
            /// </summary>
            public static FieldProperty SourceHostId = new FieldProperty
            {
                Name = "SourceHostId",
                FullName = $"{TableName}.SourceHostId",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceHostType = new FieldProperty
            {
                Name = "SourceHostType",
                FullName = $"{TableName}.SourceHostType",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceHostName = new FieldProperty
            {
                Name = "SourceHostName",
                FullName = $"{TableName}.SourceHostName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty SourceHostLabel = new FieldProperty
            {
                Name = "SourceHostLabel",
                FullName = $"{TableName}.SourceHostLabel",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            /// <summary>
            /// Address is grouped with the name and label columns for comparison settings, not with
            /// the id and type columns.
            /// </summary>
            public static FieldProperty SourceHostAddress = new FieldProperty
            {
                Name = "SourceHostAddress",
                FullName = $"{TableName}.SourceHostAddress",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty DestinationHostId = new FieldProperty
            {
                Name = "DestinationHostId",
                FullName = $"{TableName}.DestinationHostId",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationHostType = new FieldProperty
            {
                Name = "DestinationHostType",
                FullName = $"{TableName}.DestinationHostType",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationHostName = new FieldProperty
            {
                Name = "DestinationHostName",
                FullName = $"{TableName}.DestinationHostName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty DestinationHostLabel = new FieldProperty
            {
                Name = "DestinationHostLabel",
                FullName = $"{TableName}.DestinationHostLabel",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            public static FieldProperty DestinationHostAddress = new FieldProperty
            {
                Name = "DestinationHostAddress",
                FullName = $"{TableName}.DestinationHostAddress",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            /// <summary>
            /// Each virtual machine side has two Text id columns and one name column; only the name
            /// gets SqliteDefault.
            /// </summary>
            public static FieldProperty SourceVirtualMachineDbId = new FieldProperty
            {
                Name = "SourceVirtualMachineDbId",
                FullName = $"{TableName}.SourceVirtualMachineDbId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// SourceVirtualMachineSystemId also appears in the view class, where it is qualified
            /// by ViewName instead of TableName.
            /// </summary>
            public static FieldProperty SourceVirtualMachineSystemId = new FieldProperty
            {
                Name = "SourceVirtualMachineSystemId",
                FullName = $"{TableName}.SourceVirtualMachineSystemId",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceVmName = new FieldProperty
            {
                Name = "SourceVmName",
                FullName = $"{TableName}.SourceVmName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            /// <summary>
            /// Mirrors the source virtual machine group column for column, including which one
            /// carries a comparison mode.
            /// </summary>
            public static FieldProperty DestinationVirtualMachineDbId = new FieldProperty
            {
                Name = "DestinationVirtualMachineDbId",
                FullName = $"{TableName}.DestinationVirtualMachineDbId",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationVirtualMachineSystemId = new FieldProperty
            {
                Name = "DestinationVirtualMachineSystemId",
                FullName = $"{TableName}.DestinationVirtualMachineSystemId",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationVmName = new FieldProperty
            {
                Name = "DestinationVmName",
                FullName = $"{TableName}.DestinationVmName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };
            /// <summary>
            /// UserId and UserName are declared here after the virtual machine columns but sit near
            /// the end of Fields, after HasWarnings, so iterating Fields yields them in a different
            /// place than this file's declaration order.
            /// </summary>
            public static FieldProperty UserId = new FieldProperty
            {
                Name = "UserId",
                FullName = $"{TableName}.UserId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// Gets SqliteDefault like the other name columns in this table.
            /// </summary>
            public static FieldProperty UserName = new FieldProperty
            {
                Name = "UserName",
                FullName = $"{TableName}.UserName",
                FieldType = DataType.Text,
                CaseSensitivity = ComparisonMode.SqliteDefault
            };

            /// <summary>
            /// JobOperationType, JobSubOperationType, SecondaryOperation and TriggerType are all
            /// stored as Integer; nothing in this file maps the numbers to meanings.
            /// </summary>
            public static FieldProperty JobOperationType = new FieldProperty
            {
                Name = "JobOperationType",
                FullName = $"{TableName}.JobOperationType",
                FieldType = DataType.Integer
            };
            public static FieldProperty JobSubOperationType = new FieldProperty
            {
                Name = "JobSubOperationType",
                FullName = $"{TableName}.JobSubOperationType",
                FieldType = DataType.Integer
            };
            public static FieldProperty SecondaryOperation = new FieldProperty
            {
                Name = "SecondaryOperation",
                FullName = $"{TableName}.SecondaryOperation",
                FieldType = DataType.Integer
            };
            public static FieldProperty TriggerType = new FieldProperty
            {
                Name = "TriggerType",
                FullName = $"{TableName}.TriggerType",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// FirstBackup is Integer, as are Deleted, HasWarnings, SplaLicense and MigratedToV7;
            /// no other DataType besides Integer and Text is used anywhere in this schema.
            /// </summary>
            public static FieldProperty FirstBackup = new FieldProperty
            {
                Name = "FirstBackup",
                FullName = $"{TableName}.FirstBackup",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// All four time columns, TimeScheduled, TimeStarted, TimeEnded and
            /// ImmutableExpiryDate, are declared as Text, not Integer; nothing here fixes the text
            /// format.
            /// </summary>
            public static FieldProperty TimeScheduled = new FieldProperty
            {
                Name = "TimeScheduled",
                FullName = $"{TableName}.TimeScheduled",
                FieldType = DataType.Text
            };
            /// <summary>
            /// JsonParameters and JsonErrors are plain Text columns; this metadata records nothing
            /// about their content.
            /// </summary>
            public static FieldProperty JsonParameters = new FieldProperty
            {
                Name = "JsonParameters",
                FullName = $"{TableName}.JsonParameters",
                FieldType = DataType.Text
            };
            /// <summary>
            /// TimeStarted is one of the four columns the view class exposes again under its own
            /// ViewName.
            /// </summary>
            public static FieldProperty TimeStarted = new FieldProperty
            {
                Name = "TimeStarted",
                FullName = $"{TableName}.TimeStarted",
                FieldType = DataType.Text
            };
            public static FieldProperty TimeEnded = new FieldProperty
            {
                Name = "TimeEnded",
                FullName = $"{TableName}.TimeEnded",
                FieldType = DataType.Text
            };

            /// <summary>
            /// Declared after TimeEnded but listed in Fields between TimeScheduled and
            /// JsonParameters, so anything that depends on Fields order finds it there.
            /// </summary>
            public static FieldProperty ImmutableExpiryDate = new FieldProperty
            {
                Name = "ImmutableExpiryDate",
                FullName = $"{TableName}.ImmutableExpiryDate",
                FieldType = DataType.Text
            };

            /// <summary>
            /// ActiveDuration and TotalDuration are Integer; no unit is recorded in this metadata.
            /// </summary>
            public static FieldProperty ActiveDuration = new FieldProperty
            {
                Name = "ActiveDuration",
                FullName = $"{TableName}.ActiveDuration",
                FieldType = DataType.Integer
            };
            public static FieldProperty TotalDuration = new FieldProperty
            {
                Name = "TotalDuration",
                FullName = $"{TableName}.TotalDuration",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// JobResult is Integer like the other coded values, and warnings are kept in the
            /// separate HasWarnings column.
            /// </summary>
            public static FieldProperty JobResult = new FieldProperty
            {
                Name = "JobResult",
                FullName = $"{TableName}.JobResult",
                FieldType = DataType.Integer
            };
            public static FieldProperty JsonErrors = new FieldProperty
            {
                Name = "JsonErrors",
                FullName = $"{TableName}.JsonErrors",
                FieldType = DataType.Text
            };
            /// <summary>
            /// The size and count columns, from OriginalSizeProcessed through TotalSize and on to
            /// TotalVmSourceSize, TotalLatestSize and UncompressedWrittenData, are all Integer.
            /// </summary>
            public static FieldProperty OriginalSizeProcessed = new FieldProperty
            {
                Name = "OriginalSizeProcessed",
                FullName = $"{TableName}.OriginalSizeProcessed",
                FieldType = DataType.Integer
            };
            public static FieldProperty TreatedSizeProcessed = new FieldProperty
            {
                Name = "TreatedSizeProcessed",
                FullName = $"{TableName}.TreatedSizeProcessed",
                FieldType = DataType.Integer
            };
            public static FieldProperty FilesProcessedCount = new FieldProperty
            {
                Name = "FilesProcessedCount",
                FullName = $"{TableName}.FilesProcessedCount",
                FieldType = DataType.Integer
            };
            public static FieldProperty TotalSize = new FieldProperty
            {
                Name = "TotalSize",
                FullName = $"{TableName}.TotalSize",
                FieldType = DataType.Integer
            };
            public static FieldProperty Deleted = new FieldProperty
            {
                Name = "Deleted",
                FullName = $"{TableName}.Deleted",
                FieldType = DataType.Integer
            };
            public static FieldProperty HasWarnings = new FieldProperty
            {
                Name = "HasWarnings",
                FullName = $"{TableName}.HasWarnings",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// LicenseKey is Text while SplaLicense is Integer, so the two license columns use
            /// different storage types.
            /// </summary>
            public static FieldProperty LicenseKey = new FieldProperty
            {
                Name = "LicenseKey",
                FullName = $"{TableName}.LicenseKey",
                FieldType = DataType.Text
            };
            public static FieldProperty SplaLicense = new FieldProperty
            {
                Name = "SplaLicense",
                FullName = $"{TableName}.SplaLicense",
                FieldType = DataType.Integer
            };
            public static FieldProperty TotalVmSourceSize = new FieldProperty
            {
                Name = "TotalVmSourceSize",
                FullName = $"{TableName}.TotalVmSourceSize",
                FieldType = DataType.Integer
            };
            public static FieldProperty TotalLatestSize = new FieldProperty
            {
                Name = "TotalLatestSize",
                FullName = $"{TableName}.TotalLatestSize",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// Both Cbt status columns are Integer, with no comparison mode.
            /// </summary>
            public static FieldProperty CbtBackupStatus = new FieldProperty
            {
                Name = "CbtBackupStatus",
                FullName = $"{TableName}.CbtBackupStatus",
                FieldType = DataType.Integer
            };
            public static FieldProperty CbtValidationStatus = new FieldProperty
            {
                Name = "CbtValidationStatus",
                FullName = $"{TableName}.CbtValidationStatus",
                FieldType = DataType.Integer
            };
            public static FieldProperty UncompressedWrittenData = new FieldProperty
            {
                Name = "UncompressedWrittenData",
                FullName = $"{TableName}.UncompressedWrittenData",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// RealmId is Text like the other id columns in this table.
            /// </summary>
            public static FieldProperty RealmId = new FieldProperty
            {
                Name = "RealmId",
                FullName = $"{TableName}.RealmId",
                FieldType = DataType.Text
            };
            public static FieldProperty MigratedToV7 = new FieldProperty
            {
                Name = "MigratedToV7",
                FullName = $"{TableName}.MigratedToV7",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// The empty parentheses after FieldProperty change nothing; the object initializer
            /// builds it the same way as the other columns. EntityType is both the last column
            /// declared and the last entry in Fields.
            /// </summary>
            public static FieldProperty EntityType = new FieldProperty()
            {
                Name = "EntityType",
                FullName = $"{TableName}.EntityType",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Must stay below every column it lists, because its initializer runs after theirs
            /// only through textual order; moved higher, the list would hold null or default
            /// entries. It holds 61 of the 62 columns, all but RowId, in its own order. Its
            /// declared type is IEnumerable, so callers get no Count or indexer without a cast or a
            /// copy.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ArchivedJobId,
                JobId,
                JobGroupId,
                ClusterId,
                SourceBackupLocationId,
                SourceBackupLocationName,
                SourceBackupLocationType,
                SourceBackupLocationDetails,
                DestinationBackupLocationPoolId,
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
                ImmutableExpiryDate,
                JsonParameters,
                TimeStarted,
                TimeEnded,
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
                MigratedToV7,
                EntityType
            };
        }
        /// <summary>
        /// Column metadata for files tied to an archived job, following the same pattern as
        /// ArchivedJob, with TableName declared first for the same initialization-order reason.
        /// </summary>
        public static class ArchivedJobFile
        {
            public static string TableName = "ArchivedJobFile";
            /// <summary>
            /// A Text primary key, the only column flagged PrimaryKey in this class.
            /// </summary>
            public static FieldProperty ArchivedJobFileId = new FieldProperty
            {
                Name = "ArchivedJobFileId",
                FullName = $"{TableName}.ArchivedJobFileId",
                FieldType = DataType.Text,
                PrimaryKey = true
            };
            /// <summary>
            /// Text, matching the type of ArchivedJob.ArchivedJobId; this metadata only records the
            /// column and declares no link between the two tables.
            /// </summary>
            public static FieldProperty ArchivedJobFk = new FieldProperty
            {
                Name = "ArchivedJobFk",
                FullName = $"{TableName}.ArchivedJobFk",
                FieldType = DataType.Text
            };
            /// <summary>
            /// The file path columns carry no CaseSensitivity setting, unlike the name columns in
            /// ArchivedJob.
            /// </summary>
            public static FieldProperty SourceFilePath = new FieldProperty
            {
                Name = "SourceFilePath",
                FullName = $"{TableName}.SourceFilePath",
                FieldType = DataType.Text
            };
            public static FieldProperty DestinationFilePath = new FieldProperty
            {
                Name = "DestinationFilePath",
                FullName = $"{TableName}.DestinationFilePath",
                FieldType = DataType.Text
            };
            /// <summary>
            /// ActionCode is Integer, and its values are not described in this file.
            /// </summary>
            public static FieldProperty ActionCode = new FieldProperty
            {
                Name = "ActionCode",
                FullName = $"{TableName}.ActionCode",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Lists all five columns in declaration order; like ArchivedJob.Fields, it has to come
            /// after them in the file.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ArchivedJobFileId,
                ArchivedJobFk,
                SourceFilePath,
                DestinationFilePath,
                ActionCode
            };
        }
        /// <summary>
        /// A view, not a table: it has ViewName in place of TableName, no primary key and no Fields
        /// list, so callers address its four columns one by one.
        /// </summary>
        public static class SourceBackupLocationTimeStartedView
        {
            /// <summary>
            /// ViewName plays the role of TableName when FullName is built, so it must stay above
            /// the columns for the same textual initialization order.
            /// </summary>
            public static string ViewName = "SourceBackupLocationTimeStartedView";
            /// <summary>
            /// All four columns repeat names used in ArchivedJob, and FullName tells them apart;
            /// here it resolves to "SourceBackupLocationTimeStartedView.ClusterId".
            /// </summary>
            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = $"{ViewName}.ClusterId",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceBackupLocationId = new FieldProperty
            {
                Name = "SourceBackupLocationId",
                FullName = $"{ViewName}.SourceBackupLocationId",
                FieldType = DataType.Text
            };
            public static FieldProperty SourceVirtualMachineSystemId = new FieldProperty
            {
                Name = "SourceVirtualMachineSystemId",
                FullName = $"{ViewName}.SourceVirtualMachineSystemId",
                FieldType = DataType.Text
            };
            /// <summary>
            /// TimeStarted is Text here just as in ArchivedJob, so both sides use the same storage
            /// type when they are matched.
            /// </summary>
            public static FieldProperty TimeStarted = new FieldProperty
            {
                Name = "TimeStarted",
                FullName = $"{ViewName}.TimeStarted",
                FieldType = DataType.Text
            };
        }
    }
}
