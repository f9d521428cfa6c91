/*
 * Describes the columns of the result store's four tables as static FieldProperty objects: Results
 * (table ResultEntry), General, ResultToOperatingVolume and OperatingVolumes. Each column has a
 * bare Name, a table-qualified FullName, a DataType and optional primary-key and not-null flags.
 * Each nested class pairs a TableName with its columns and ends with a Fields list that gathers
 * them. Static initializers run top to bottom within each class. So TableName must stay above the
 * columns whose FullName interpolates it, or every FullName becomes just a dot and the column
 * name. Fields must stay below the columns it lists, or it would hold nulls.
 */
namespace Lannoto.PhysicalBackup.Providers.ResultStore.Helpers
{
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.Database;

    /// <summary>
    /// Holds the Schema tables in the databases,
    /// Order matters as it defines the order of columns in the table
    /// </summary>
    public class Schema
    {
        /// <summary>
        /// Columns of the ResultEntry table. JobId is the only column marked primary key, so there
        /// is one row per JobId.
        /// </summary>
        public class Results
        {
            /// <summary>
            /// It is public and writable, but each FullName is computed from it once, at type
            /// initialization. Assigning a new name later leaves every FullName still qualified
            /// with the old table name.
            /// </summary>
            public static string TableName = "ResultEntry";

            /// <summary>
            /// Typed Text, unlike OperationTimeStamp and VersionTimeStamp, which are Integer, so
            /// each of these time columns needs values in its own matching form.
            /// </summary>
            public static FieldProperty TimeStamp = new FieldProperty()
            {
                Name = "TimeStamp",
                FullName = $"{TableName}.TimeStamp",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty OperationType = new FieldProperty()
            {
                Name = "OperationType",
                FullName = $"{TableName}.OperationType",
                PrimaryKey = false,
                FieldType = DataType.Integer,
                NotNull = true,
            };

            /// <summary>
            /// A flag typed Integer rather than a boolean type, like SyncedWithCmc,
            /// MachineRequiresUefi, StartFromScratchDetected and OffsiteCopy. IResults takes
            /// scheduled as a bool, so it becomes a number when stored here.
            /// </summary>
            public static FieldProperty Scheduled = new FieldProperty()
            {
                Name = "Scheduled",
                FullName = $"{TableName}.Scheduled",
                PrimaryKey = false,
                FieldType = DataType.Integer,
                NotNull = true,
            };

            /// <summary>
            /// Only Name, FullName and FieldType are set here. PrimaryKey and NotNull keep whatever
            /// defaults FieldProperty gives them.
            /// </summary>
            public static FieldProperty Result = new FieldProperty()
            {
                Name = "Result",
                FullName = $"{TableName}.Result",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// The one primary key of this table. NotNull is not set on it, so that flag keeps
            /// FieldProperty's default.
            /// </summary>
            public static FieldProperty JobId = new FieldProperty()
            {
                Name = "JobId",
                FullName = $"{TableName}.JobId",
                FieldType = DataType.Text,
                PrimaryKey = true,
            };

            public static FieldProperty ResultData = new FieldProperty()
            {
                Name = "ResultData",
                FullName = $"{TableName}.ResultData",
                FieldType = DataType.Text
            };

            /// <summary>
            /// Typed Text, while IResults.IsPrimaryBackupAvailable takes a realm id as a Guid and
            /// SetBackupResultAvailable takes it as a string.
            /// </summary>
            public static FieldProperty RealmId = new FieldProperty()
            {
                Name = "RealmId",
                FullName = $"{TableName}.RealmId",
                FieldType = DataType.Text
            };

            public static FieldProperty VersionTimeStamp = new FieldProperty()
            {
                Name = "VersionTimeStamp",
                FullName = $"{TableName}.VersionTimeStamp",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };
            
            public static FieldProperty OperationTimeStamp = new FieldProperty()
            {
                Name = "OperationTimeStamp",
                FullName = $"{TableName}.OperationTimeStamp",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };

            public static FieldProperty Duration = new FieldProperty()
            {
                Name = "Duration",
                FullName = $"{TableName}.Duration",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };

            public static FieldProperty DbErrorText = new FieldProperty()
            {
                Name = "DbErrorText",
                FullName = $"{TableName}.DbErrorText",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            public static FieldProperty ExtendedErrors = new FieldProperty()
            {
                Name = "ExtendedErrors",
                FullName = $"{TableName}.ExtendedErrors",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            public static FieldProperty Exception = new FieldProperty()
            {
                Name = "Exception",
                FullName = $"{TableName}.Exception",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            /// <summary>
            /// ChangedBytes, OriginalSize and CompressedSize are all Integer and have no not-null
            /// flag.
            /// </summary>
            public static FieldProperty ChangedBytes = new FieldProperty()
            {
                Name = "ChangedBytes",
                FullName = $"{TableName}.ChangedBytes",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };
            public static FieldProperty OriginalSize = new FieldProperty()
            {
                Name = "OriginalSize",
                FullName = $"{TableName}.OriginalSize",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };

            public static FieldProperty CompressedSize = new FieldProperty()
            {
                Name = "CompressedSize",
                FullName = $"{TableName}.CompressedSize",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };

            public static FieldProperty BackupLocation = new FieldProperty()
            {
                Name = "BackupLocation",
                FullName = $"{TableName}.BackupLocation",
                FieldType = DataType.Text
            };

            public static FieldProperty BackupLocationType = new FieldProperty()
            {
                Name = "BackupLocationType",
                FullName = $"{TableName}.BackupLocationType",
                FieldType = DataType.Integer
            };

            public static FieldProperty SyncedWithCmc = new FieldProperty()
            {
                Name = "SyncedWithCmc",
                FullName = $"{TableName}.SyncedWithCmc",
                FieldType = DataType.Integer
            };
            public static FieldProperty MachineName = new FieldProperty()
            {
                Name = "MachineName",
                FullName = $"{TableName}.MachineName",
                PrimaryKey = false,
                FieldType = DataType.Text
            };
            public static FieldProperty MachineRequiresUefi = new FieldProperty()
            {
                Name = "MachineRequiresUefi",
                FullName = $"{TableName}.MachineRequiresUefi",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };
            public static FieldProperty OsVersion = new FieldProperty()
            {
                Name = "OsVersion",
                FullName = $"{TableName}.OsVersion",
                PrimaryKey = false,
                FieldType = DataType.Text
            };
            public static FieldProperty StartFromScratchDetected = new FieldProperty()
            {
                Name = "StartFromScratchDetected",
                FullName = $"{TableName}.StartFromScratchDetected",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };
            public static FieldProperty StartFromScratchReason = new FieldProperty()
            {
                Name = "StartFromScratchReason",
                FullName = $"{TableName}.StartFromScratchReason",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            public static FieldProperty RestoreTypes = new FieldProperty()
            {
                Name = "RestoreTypes",
                FullName = $"{TableName}.RestoreTypes",
                PrimaryKey = false,
                FieldType = DataType.Integer
            };

            public static FieldProperty RestoreHost = new FieldProperty()
            {
                Name = "RestoreHost",
                FullName = $"{TableName}.RestoreHost",
                PrimaryKey = false,
                FieldType = DataType.Text
            };
            public static FieldProperty RestorePath = new FieldProperty()
            {
                Name = "RestorePath",
                FullName = $"{TableName}.RestorePath",
                PrimaryKey = false,
                FieldType = DataType.Text
            };
            /// <summary>
            /// The member is called UnvailableReason, but its Name and FullName point at a column
            /// called IsDeleted. Any code that uses this member reads or writes IsDeleted, which is
            /// an Integer column flagged NotNull.
            /// </summary>
            public static FieldProperty UnvailableReason = new FieldProperty()
            {
                Name = "IsDeleted",
                FullName = $"{TableName}.IsDeleted",
                PrimaryKey = false,
                FieldType = DataType.Integer,
                NotNull = true,
            };

            public static FieldProperty OffsiteCopy = new FieldProperty()
            {
                Name = "OffsiteCopy",
                FullName = $"{TableName}.OffsiteCopy",
                PrimaryKey = false,
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Flagged NotNull, like TimeStamp, OperationType, Scheduled and IsDeleted, so each
            /// inserted row has to supply a value for it.
            /// </summary>
            public static FieldProperty EncryptionKeyCheck = new FieldProperty()
            {
                Name = "EncryptionKeyCheck",
                FullName = $"{TableName}.EncryptionKeyCheck",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Holds all 30 declared columns exactly once, but not in declaration order: JobId
            /// comes before Result, OperationTimeStamp before VersionTimeStamp, and the machine,
            /// restart and restore-type columns before BackupLocation. A new column has to be both
            /// declared above this line and added to the list, or Fields leaves it out.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>() { TimeStamp, OperationType, Scheduled, JobId, Result, ResultData, RealmId, OperationTimeStamp, VersionTimeStamp, Duration, DbErrorText, ExtendedErrors, Exception, ChangedBytes,
                OriginalSize, CompressedSize, MachineName, MachineRequiresUefi, OsVersion, StartFromScratchDetected, StartFromScratchReason, RestoreTypes, BackupLocation, BackupLocationType, SyncedWithCmc,
                RestoreHost, RestorePath, UnvailableReason, OffsiteCopy, EncryptionKeyCheck };
        }

        /// <summary>
        /// A one-column table of integer Version values, and none of its columns is marked primary
        /// key.
        /// </summary>
        public class General
        {
            public static string TableName = "General";

            public static FieldProperty Version = new FieldProperty()
            {
                Name = "Version",
                FullName = $"{TableName}.Version",
                PrimaryKey = false,
                FieldType = DataType.Integer,
                NotNull = true,
            };

            /// <summary>
            /// Declared after Version so that the list captures the already-built object rather
            /// than null.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>() { Version };
        }

        /// <summary>
        /// Each row pairs a JobId with an OperatingVolumeId under its own text Id key. Neither
        /// paired column is marked primary key, so nothing here makes either one unique.
        /// </summary>
        public class ResultToOperatingVolume
        {
            public static string TableName = "ResultToOperatingVolume";

            /// <summary>
            /// A text primary key of the link row itself, kept separate from the two ids that it
            /// pairs.
            /// </summary>
            public static FieldProperty Id = new FieldProperty()
            {
                Name = "Id",
                FullName = $"{TableName}.Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Shares its column name with Results.JobId, the primary key of ResultEntry.
            /// </summary>
            public static FieldProperty JobId = new FieldProperty()
            {
                Name = "JobId",
                FullName = $"{TableName}.JobId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty OperatingVolumeId = new FieldProperty()
            {
                Name = "OperatingVolumeId",
                FullName = $"{TableName}.OperatingVolumeId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Lists the columns in declaration order, unlike Results.Fields.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>() { Id, JobId, OperatingVolumeId };
        }
        /// <summary>
        /// Volume rows keyed by a text Id, each with a name and a letter.
        /// </summary>
        public class OperatingVolumes
        {
            public static string TableName = "OperatingVolumes";

            public static FieldProperty Id = new FieldProperty()
            {
                Name = "Id",
                FullName = $"{TableName}.Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty VolumeName = new FieldProperty()
            {
                Name = "VolumeName",
                FullName = $"{TableName}.VolumeName",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Stored as Text and flagged NotNull, like every column in this class.
            /// </summary>
            public static FieldProperty VolumeLetter = new FieldProperty()
            {
                Name = "VolumeLetter",
                FullName = $"{TableName}.VolumeLetter",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Declaration order again, so Id comes first, then VolumeName and VolumeLetter.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>() { Id, VolumeName, VolumeLetter };
        }
    }
}
