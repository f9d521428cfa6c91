/*
 * Describes the configuration database layout as static metadata. Each table has one nested static
 * class that holds its table name, one FieldProperty per column (name, table-qualified name,
 * primary-key flag, data type and nullability) and a Fields list of those columns. The outer class
 * adds the column names shared by key/value tables and picks the newest ConfigDbVersions value as
 * the latest schema version. Static initializers build all of it, so nothing needs a setup call
 * before use. In each nested class TableName comes first and Fields comes last, because static
 * initializers run from top to bottom.
 */
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Collections.Generic;

using Lannoto.Contracts.Data.Database;

namespace Lannoto.EndPointBackup.Providers.Manager.Config {
    /// <summary>
    /// Outer holder for shared schema values. Because it has an explicit static constructor, its
    /// statics are set the first time any of them is read, including reads made from the nested
    /// classes.
    /// </summary>
    internal class Schema {
        /// <summary>
        /// Assigned only in the static constructor; it holds the ConfigDbVersions member with the
        /// largest underlying value.
        /// </summary>
        public static ConfigDbVersions LatestVersion;
        /// <summary>
        /// Only CmcSettings reads this name here; General spells out "Key" itself. Changing this
        /// value changes CmcSettings.Key.FullName but not CmcSettings.Key.Name or anything in
        /// General.
        /// </summary>
        public static string KeyColumnName;
        public static string ValueColumnName;

        /// <summary>
        /// Enum.GetValues returns members sorted by the unsigned magnitude of their underlying
        /// values, not by declaration order, so Last() yields the highest-numbered member. For
        /// example, members declared as V1 = 1, V3 = 3, V2 = 2 give V3. An enum with no members
        /// would make Last() throw, which surfaces as a TypeInitializationException on first use of
        /// Schema.
        /// </summary>
        static Schema() {
            KeyColumnName = "Key";
            ValueColumnName = "Value";
            // the last enum value would by the latest version
            LatestVersion = Enum.GetValues(typeof(ConfigDbVersions)).Cast<ConfigDbVersions>().Last();
        }

        /// <summary>
        /// Column metadata for the Customer table. Each FullName is concatenated once when the
        /// class initializes, for example "Customer" plus ".Id" gives "Customer.Id", so reassigning
        /// the public TableName later leaves every FullName unchanged.
        /// </summary>
        public static class Customer {
            /// <summary>
            /// Must stay above the field declarations because static initializers run in textual
            /// order. If TableName were declared after Id, Id's FullName would be built from null
            /// and come out as ".Id".
            /// </summary>
            public static string TableName = "Customer";

            /// <summary>
            /// The only Customer field flagged as primary key, stored as text.
            /// </summary>
            public static FieldProperty Id = new FieldProperty {
                Name = "Id",
                FullName = TableName + ".Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty Name = new FieldProperty {
                Name = "Name",
                FullName = TableName + ".Name",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// EncryptionPassword is NotNull, so every Customer row must carry a value for it,
            /// while KCV below may be null.
            /// </summary>
            public static FieldProperty EncryptionPassword = new FieldProperty {
                Name = "EncryptionPassword",
                FullName = TableName + ".EncryptionPassword",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty KCV = new FieldProperty {
                Name = "KCV",
                FullName = TableName + ".KCV",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            public static FieldProperty Deleted = new FieldProperty {
                Name = "Deleted",
                FullName = TableName + ".Deleted",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            /// <summary>
            /// The last-failed time and reason columns are both nullable, so a customer with no
            /// recorded failure can leave both empty.
            /// </summary>
            public static FieldProperty LastFailedConfigBackupTime = new FieldProperty {
                Name = "LastFailedConfigBackupTime",
                FullName = TableName + ".LastFailedConfigBackupTime",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty LastFailedConfigBackupReason = new FieldProperty {
                Name = "LastFailedConfigBackupReason",
                FullName = TableName + ".LastFailedConfigBackupReason",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            /// <summary>
            /// Lists all seven Customer columns in its own order, with Deleted placed before
            /// EncryptionPassword; code that walks Fields sees this order, not the declaration
            /// order. It must remain the last initializer, because a list built before the fields
            /// are assigned would hold nulls.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Id, Name, Deleted, EncryptionPassword, KCV, LastFailedConfigBackupTime, LastFailedConfigBackupReason
            };
        }

        /// <summary>
        /// Column metadata for the Endpoint table, the widest table here with seventeen columns.
        /// </summary>
        public static class Endpoint {
            public static string TableName = "Endpoint";

            public static FieldProperty Id = new FieldProperty {
                Name = "Id",
                FullName = TableName + ".Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Besides Id and Deleted, only MachineName, RealmId and RegenerateSasTokens are
            /// NotNull in Endpoint; every other column is nullable or, in one case, left unset.
            /// </summary>
            public static FieldProperty MachineName = new FieldProperty {
                Name = "MachineName",
                FullName = TableName + ".MachineName",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// PolicyId is nullable here, unlike DefaultPolicy.PolicyId, so an endpoint row can
            /// exist without a policy reference.
            /// </summary>
            public static FieldProperty PolicyId = new FieldProperty {
                Name = "PolicyId",
                FullName = TableName + ".PolicyId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty EntityId = new FieldProperty {
                Name = "EntityId",
                FullName = TableName + ".EntityId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty PublicKey = new FieldProperty {
                Name = "PublicKey",
                FullName = TableName + ".PublicKey",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty KCV = new FieldProperty {
                Name = "KCV",
                FullName = TableName + ".KCV",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            public static FieldProperty RealmId = new FieldProperty {
                Name = "RealmId",
                FullName = TableName + ".RealmId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true
            };

            /// <summary>
            /// NotNull is not set, so this column takes whatever default FieldProperty gives
            /// NotNull, instead of the explicit true or false its neighbours carry.
            /// </summary>
            public static FieldProperty LastAccessPolicyExtended = new FieldProperty {
                Name = "LastAccessPolicyExtended",
                FullName = TableName + ".LastAccessPolicyExtended",
                PrimaryKey = false,
                FieldType = DataType.Blob,
            };

            public static FieldProperty Deleted = new FieldProperty {
                Name = "Deleted",
                FullName = TableName + ".Deleted",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            /// <summary>
            /// Text, like GroupLabel.Id, and nullable, so an endpoint may have no group label.
            /// </summary>
            public static FieldProperty GroupLabelId = new FieldProperty {
                Name = "GroupLabelId",
                FullName = TableName + ".GroupLabelId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty PasswordHashData = new FieldProperty {
                Name = "PasswordHashData",
                FullName = TableName + ".PasswordHashData",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty RegenerateSasTokens = new FieldProperty {
                Name = "RegenerateSasTokens",
                FullName = TableName + ".RegenerateSasTokens",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            public static FieldProperty LatestBackupTimestamp = new FieldProperty {
                Name = "LatestBackupTimestamp",
                FullName = TableName + ".LatestBackupTimestamp",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty IsLicensed = new FieldProperty {
                Name = "IsLicensed",
                FullName = TableName + ".IsLicensed",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty LatestDisconnectTime = new FieldProperty {
                Name = "LatestDisconnectTime",
                FullName = TableName + ".LatestDisconnectTime",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty IsDisabled = new FieldProperty {
                Name = "IsDisabled",
                FullName = TableName + ".IsDisabled",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            /// <summary>
            /// Text, like Endpoint.Id, and nullable, so a row need not name another endpoint.
            /// </summary>
            public static FieldProperty ReplacedEndpointId = new FieldProperty {
                Name = "ReplacedEndpointId",
                FullName = TableName + ".ReplacedEndpointId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            /// <summary>
            /// Holds all seventeen Endpoint columns. Its order moves MachineName from second place
            /// to fifth, after PublicKey, and otherwise follows the declarations.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Id, PolicyId, EntityId, PublicKey, MachineName, KCV, RealmId, LastAccessPolicyExtended, Deleted,
                GroupLabelId, PasswordHashData, RegenerateSasTokens, LatestBackupTimestamp, IsLicensed,
                LatestDisconnectTime, IsDisabled, ReplacedEndpointId
            };
        }

        /// <summary>
        /// Three-column table whose columns are all NotNull text, with Id as its primary key.
        /// </summary>
        public static class GroupLabel {
            public static string TableName = "GroupLabel";

            public static FieldProperty Id = new FieldProperty {
                Name = "Id",
                FullName = TableName + ".Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty EntityId = new FieldProperty {
                Name = "EntityId",
                FullName = TableName + ".EntityId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty Name = new FieldProperty {
                Name = "Name",
                FullName = TableName + ".Name",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Id, EntityId, Name
            };
        }

        /// <summary>
        /// Column metadata for the Policy table: eighteen columns, of which only Id, EntityId,
        /// Name, BackupType, BackupLocationId and BandwidthThrottle are NotNull.
        /// </summary>
        public static class Policy {
            public static string TableName = "Policy";

            public static FieldProperty Id = new FieldProperty {
                Name = "Id",
                FullName = TableName + ".Id",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty EntityId = new FieldProperty {
                Name = "EntityId",
                FullName = TableName + ".EntityId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty Name = new FieldProperty {
                Name = "Name",
                FullName = TableName + ".Name",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty BackupType = new FieldProperty {
                Name = "BackupType",
                FullName = TableName + ".BackupType",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            /// <summary>
            /// The member name differs from the stored column name: IncludedDirectoryList maps to
            /// IncludeFolders. SQL built from Name or FullName therefore uses
            /// "Policy.IncludeFolders", and renaming the member leaves the column untouched.
            /// </summary>
            public static FieldProperty IncludedDirectoryList = new FieldProperty {
                Name = "IncludeFolders",
                FullName = TableName + ".IncludeFolders",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty BackupLocationId = new FieldProperty {
                Name = "BackupLocationId",
                FullName = TableName + ".BackupLocationId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty BackupSchedule = new FieldProperty {
                Name = "BackupSchedule",
                FullName = TableName + ".BackupSchedule",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            /// <summary>
            /// BackupLimitTime is a Blob while its Start and End bounds below are Text. All three
            /// are nullable, so a policy row can carry none of them.
            /// </summary>
            public static FieldProperty BackupLimitTime = new FieldProperty {
                Name = "BackupLimitTime",
                FullName = TableName + ".BackupLimitTime",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty BackupLimitTimeStart = new FieldProperty {
                Name = "BackupLimitTimeStart",
                FullName = TableName + ".BackupLimitTimeStart",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static FieldProperty BackupLimitTimeEnd = new FieldProperty {
                Name = "BackupLimitTimeEnd",
                FullName = TableName + ".BackupLimitTimeEnd",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            /// <summary>
            /// BandwidthThrottle must be non-null while BandwidthThrottleValue may be null;
            /// RetentionPolicy and RetentionPolicyValue are both nullable.
            /// </summary>
            public static FieldProperty BandwidthThrottle = new FieldProperty {
                Name = "BandwidthThrottle",
                FullName = TableName + ".BandwidthThrottle",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            public static FieldProperty BandwidthThrottleValue = new FieldProperty {
                Name = "BandwidthThrottleValue",
                FullName = TableName + ".BandwidthThrottleValue",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty RetentionPolicy = new FieldProperty {
                Name = "RetentionPolicy",
                FullName = TableName + ".RetentionPolicy",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            public static FieldProperty RetentionPolicyValue = new FieldProperty {
                Name = "RetentionPolicyValue",
                FullName = TableName + ".RetentionPolicyValue",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false,
            };

            /// <summary>
            /// The four Warn columns that follow are all nullable Blob columns.
            /// </summary>
            public static FieldProperty WarnMissingDirectory = new FieldProperty {
                Name = "WarnMissingDirectory",
                FullName = TableName + ".WarnMissingDirectory",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            public static FieldProperty WarnSkippedSparseFiles = new FieldProperty {
                Name = "WarnSkippedSparseFiles",
                FullName = TableName + ".WarnSkippedSparseFiles",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            public static FieldProperty WarnSkippedCompOrEnc = new FieldProperty {
                Name = "WarnSkippedCompOrEnc",
                FullName = TableName + ".WarnSkippedCompOrEnc",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            public static FieldProperty WarnOverdueBackup = new FieldProperty {
                Name = "WarnOverdueBackup",
                FullName = TableName + ".WarnOverdueBackup",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = false
            };

            /// <summary>
            /// Holds all eighteen Policy columns. Compared with declaration order it swaps Name and
            /// EntityId, moves RetentionPolicy up to follow BackupLocationId, and places
            /// RetentionPolicyValue before BandwidthThrottleValue.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Id, Name, EntityId, BackupType, IncludedDirectoryList, BackupLocationId, RetentionPolicy, BackupSchedule, BackupLimitTime,
                BackupLimitTimeStart, BackupLimitTimeEnd, BandwidthThrottle, RetentionPolicyValue, BandwidthThrottleValue,
                WarnMissingDirectory, WarnSkippedSparseFiles, WarnSkippedCompOrEnc, WarnOverdueBackup
            };
        }

        /// <summary>
        /// Column metadata for the AzureBackupLocation table; all five of its columns are NotNull.
        /// </summary>
        public static class AzureBackupLocation {
            public static string TableName = "AzureBackupLocation";

            /// <summary>
            /// This Id sets PrimaryKey to false, so none of the five fields in this table carries
            /// the primary-key flag.
            /// </summary>
            public static FieldProperty Id = new FieldProperty {
                Name = "Id",
                FullName = TableName + ".Id",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty Name = new FieldProperty {
                Name = "Name",
                FullName = TableName + ".Name",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty EntityId = new FieldProperty {
                Name = "EntityId",
                FullName = TableName + ".EntityId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Stored as required text, like the other non-Deleted columns of this table.
            /// </summary>
            public static FieldProperty ConnectionString = new FieldProperty {
                Name = "ConnectionString",
                FullName = TableName + ".ConnectionString",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty Deleted = new FieldProperty {
                Name = "Deleted",
                FullName = TableName + ".Deleted",
                PrimaryKey = false,
                FieldType = DataType.Blob,
                NotNull = true,
            };

            /// <summary>
            /// Every column of the table in declaration order, built after the fields it
            /// references.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Id, Name, EntityId, ConnectionString, Deleted
            };
        }

        /// <summary>
        /// Two-column table keyed by EntityId rather than by an Id column; both columns are
        /// required text.
        /// </summary>
        public static class DefaultPolicy {
            public static string TableName = "DefaultPolicy";

            /// <summary>
            /// The only primary-key field here, so the metadata keys DefaultPolicy rows by entity.
            /// </summary>
            public static FieldProperty EntityId = new FieldProperty {
                Name = "EntityId",
                FullName = TableName + ".EntityId",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static FieldProperty PolicyId = new FieldProperty {
                Name = "PolicyId",
                FullName = TableName + ".PolicyId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true,
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                EntityId, PolicyId
            };
        }

        /// <summary>
        /// Key/value table whose FullName strings are written out directly as "General.Key" and
        /// "General.Value" rather than built from KeyColumnName and ValueColumnName.
        /// </summary>
        public static class General {
            public static string TableName = "General";

            public static FieldProperty Key = new FieldProperty {
                Name = "Key",
                FullName = TableName + ".Key",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// The only nullable column of General, so a key may be stored with no value.
            /// </summary>
            public static FieldProperty Value = new FieldProperty {
                Name = "Value",
                FullName = TableName + ".Value",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Key, Value
            };
        }

        /// <summary>
        /// Same two-column key/value shape as General, but its FullName strings come from the outer
        /// class's KeyColumnName and ValueColumnName.
        /// </summary>
        public static class CmcSettings {
            public static string TableName = "CmcSettings";

            /// <summary>
            /// Reading KeyColumnName from the outer class runs Schema's static constructor first,
            /// so the value is already set. The result is "CmcSettings.Key".
            /// </summary>
            public static FieldProperty Key = new FieldProperty {
                Name = "Key",
                FullName = TableName + "." + KeyColumnName,
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Value builds its FullName from ValueColumnName:
            /// "CmcSettings.Value".
            /// </summary>
            public static FieldProperty Value = new FieldProperty {
                Name = "Value",
                FullName = TableName + "." + ValueColumnName,
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false,
            };

            /// <summary>
            /// Built after Key and Value in textual order, so it holds both initialized fields in
            /// the order Key, Value.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty> {
                Key, Value
            };
        }
    }
}
