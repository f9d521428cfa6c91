/*
 * Describes the columns of four database tables as static data. Each nested class pairs a table
 * name with FieldProperty descriptors that give a column's bare Name, its table-qualified
 * FullName, its DataType, and primary-key and not-null flags. Each class then gathers those
 * descriptors in a Fields list. Every value is set during static initialization, in the order
 * written, so each FullName is built from its class's TableName the first time that class is
 * touched. Callers can read a column one member at a time or walk a table's Fields list.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.EndPointBackup.Providers.ResultStore.Helpers
{
    /// <summary>
    /// Holds only the nested table classes and has no members of its own.
    /// </summary>
    public class Schema
    {
        /// <summary>
        /// Describes the ResultEntry table, whose only column marked PrimaryKey = true is JobId.
        /// </summary>
        public class Results
        {
            /// <summary>
            /// This must stay above the field declarations because static initializers run top to
            /// bottom. TimeStamp, for example, reads it and gets the FullName
            /// "ResultEntry.TimeStamp"; placed below, it would read null and the FullName would be
            /// ".TimeStamp". It is a non-readonly static, so assigning it later leaves FullNames
            /// that were already built unchanged.
            /// </summary>
            public static string TableName = "ResultEntry";
            /// <summary>
            /// TimeStamp is a required Text column. The other time-related columns
            /// (VersionTimeStamp, OperationTimeStamp, Duration) are nullable Integer columns.
            /// </summary>
            public static FieldProperty TimeStamp = new FieldProperty {Name = "TimeStamp", FullName = TableName + ".TimeStamp", PrimaryKey = false, FieldType = DataType.Text, NotNull = true};
            public static FieldProperty OperationType = new FieldProperty { Name = "OperationType", FullName = TableName + ".OperationType", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true};
            public static FieldProperty Scheduled = new FieldProperty { Name = "Scheduled", FullName = TableName + ".Scheduled", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true};
            /// <summary>
            /// Result does not set NotNull, so it keeps whatever default FieldProperty gives.
            /// </summary>
            public static FieldProperty Result = new FieldProperty { Name = "Result", FullName = TableName + ".Result", PrimaryKey = false, FieldType = DataType.Integer };
            /// <summary>
            /// JobId is the key of this table, and ResultToOperatingVolume.JobId uses the same name
            /// and Text type.
            /// </summary>
            public static FieldProperty JobId = new FieldProperty {Name = "JobId", FullName = TableName + ".JobId", FieldType = DataType.Text, PrimaryKey = true};
            public static FieldProperty GroupLabel = new FieldProperty { Name = "GroupLabel", FullName = TableName + ".GroupLabel", FieldType = DataType.Text, PrimaryKey = false };
            public static FieldProperty RealmId = new FieldProperty { Name = "RealmId", FullName = TableName + ".RealmId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty VersionTimeStamp = new FieldProperty {Name = "VersionTimeStamp", FullName = TableName + ".VersionTimeStamp", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false};
            public static FieldProperty OperationTimeStamp = new FieldProperty {Name = "OperationTimeStamp", FullName = TableName + ".OperationTimeStamp", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false};
            public static FieldProperty Duration = new FieldProperty {Name = "Duration", FullName = TableName + ".Duration", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false};         
            public static FieldProperty DbErrorText = new FieldProperty {Name = "DbErrorText", FullName = TableName + ".DbErrorText", PrimaryKey = false, FieldType = DataType.Text, NotNull = false};
            public static FieldProperty ExtendedErrors = new FieldProperty { Name = "ExtendedErrors", FullName = TableName + ".ExtendedErrors", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };
            public static FieldProperty Exception = new FieldProperty { Name = "Exception", FullName = TableName + ".Exception", PrimaryKey = false, FieldType = DataType.Text, NotNull = false};
            public static FieldProperty ChangedBytes = new FieldProperty { Name = "ChangedBytes", FullName = TableName + ".ChangedBytes", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false };
            public static FieldProperty OriginalSize = new FieldProperty { Name = "OriginalSize", FullName = TableName + ".OriginalSize", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false };
            public static FieldProperty CompressedSize = new FieldProperty { Name = "CompressedSize", FullName = TableName + ".CompressedSize", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false };
            /// <summary>
            /// BackupLocation, Synced and UsageSynced set neither PrimaryKey nor NotNull, so both
            /// flags keep FieldProperty's defaults.
            /// </summary>
            public static FieldProperty BackupLocation = new FieldProperty { Name = "BackupLocation", FullName = TableName + ".BackupLocation", FieldType = DataType.Text };
            public static FieldProperty Synced = new FieldProperty { Name = "Synced", FullName = TableName + ".Synced", FieldType = DataType.Integer };
            public static FieldProperty UsageSynced = new FieldProperty { Name = "UsageSynced", FullName = TableName + ".UsageSynced", FieldType = DataType.Integer };

            public static FieldProperty MachineName = new FieldProperty { Name = "MachineName", FullName = TableName + ".MachineName", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };
            public static FieldProperty OsVersion = new FieldProperty { Name = "OsVersion", FullName = TableName + ".OsVersion", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };

            public static FieldProperty StartFromScratchDetected = new FieldProperty { Name = "StartFromScratchDetected", FullName = TableName + ".StartFromScratchDetected", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false };
            public static FieldProperty StartFromScratchReason = new FieldProperty { Name = "StartFromScratchReason", FullName = TableName + ".StartFromScratchReason", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };

            public static FieldProperty RestoreTypes = new FieldProperty { Name = "RestoreTypes", FullName = TableName + ".RestoreTypes", PrimaryKey = false, FieldType = DataType.Integer, NotNull = false };
            public static FieldProperty RestorePath = new FieldProperty { Name = "RestorePath", FullName = TableName + ".RestorePath", PrimaryKey = false, FieldType = DataType.Text, NotNull = false };

            /// <summary>
            /// The stored Name is "IsDeleted" and FullName ends in ".IsDeleted". Code that
            /// builds SQL from Name and code that builds it from FullName refer to the same column
            /// name.
            /// </summary>
            public static FieldProperty UnvailableReason = new FieldProperty { Name = "IsDeleted", FullName = TableName + ".IsDeleted", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true };
            /// <summary>
            /// KCV, EndpointId and EntityId are required Text columns, alongside the required
            /// IsDeleted column above.
            /// </summary>
            public static FieldProperty KCV = new FieldProperty { Name = "KCV", FullName = TableName + ".KCV", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty EndpointId = new FieldProperty { Name = "EndpointId", FullName = TableName + ".EndpointId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty EntityId = new FieldProperty { Name = "EntityId", FullName = TableName + ".EntityId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };

            /// <summary>
            /// Lists all 29 descriptors declared above, in a different order from their
            /// declarations; JobId, EndpointId and EntityId come before Result, for example. This
            /// initializer runs after every field above it, so no entry is null. A new column has
            /// to be added both as a field and here, or anything that walks Fields will not see it.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                TimeStamp, OperationType, Scheduled, JobId, EndpointId, EntityId, Result, RealmId, OperationTimeStamp, VersionTimeStamp, Duration, DbErrorText, 
                ExtendedErrors, Exception, ChangedBytes, OriginalSize, CompressedSize, MachineName, OsVersion, StartFromScratchDetected, StartFromScratchReason, 
                RestoreTypes, RestorePath, BackupLocation, Synced, UnvailableReason, KCV, GroupLabel, UsageSynced
            };
        }

        /// <summary>
        /// Describes a table with a single required Integer column, Version, and no primary key.
        /// </summary>
        public class General
        {
            public static string TableName = "General";
            /// <summary>
            /// FullName evaluates to "General.Version" because TableName is assigned on the line
            /// before.
            /// </summary>
            public static FieldProperty Version = new FieldProperty { Name = "Version", FullName = TableName + ".Version", PrimaryKey = false, FieldType = DataType.Integer, NotNull = true};
            
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Version
            };
        }

        /// <summary>
        /// Links results to volumes through rows of a JobId and an OperatingVolumeId. These match
        /// Results.JobId and OperatingVolumes.Id by name and Text type, but no key constraint
        /// between the tables is declared here.
        /// </summary>
        public class ResultToOperatingVolume
        {
            public static string TableName = "ResultToOperatingVolume";
            /// <summary>
            /// Only Id is the key, and nothing here marks JobId unique, so one JobId may appear in
            /// several rows, one per volume.
            /// </summary>
            public static FieldProperty Id = new FieldProperty { Name = "Id", FullName = TableName + ".Id", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty JobId = new FieldProperty { Name = "JobId", FullName = TableName + ".JobId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty OperatingVolumeId = new FieldProperty { Name = "OperatingVolumeId", FullName = TableName + ".OperatingVolumeId", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };

            /// <summary>
            /// Lists the three columns in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id, JobId, OperatingVolumeId
            };
        }

        /// <summary>
        /// Describes volumes keyed by a Text Id, each with a required name and letter.
        /// </summary>
        public class OperatingVolumes
        {
            public static string TableName = "OperatingVolumes";
            public static FieldProperty Id = new FieldProperty { Name = "Id", FullName = TableName + ".Id", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty VolumeName = new FieldProperty { Name = "VolumeName", FullName = TableName + ".VolumeName", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty VolumeLetter = new FieldProperty { Name = "VolumeLetter", FullName = TableName + ".VolumeLetter", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };

            /// <summary>
            /// Lists the three columns in declaration order. It is initialized after them, so each
            /// entry refers to an already-built descriptor.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id, VolumeName, VolumeLetter
            };
        }
    }
}
