/*
 * Holds static descriptions of the columns of eleven database tables, with one nested static class
 * per table. Each nested class sets a TableName string and builds one FieldProperty per column.
 * Each FieldProperty carries the unqualified Name, a FullName made of the table name, a dot and
 * the column name, a DataType, and optional PrimaryKey and NotNull flags. The class then gathers
 * those columns into a Fields sequence. Nothing here runs a query. All values are built once, when
 * a nested class's static fields are initialized, and other code then reads them through the
 * public static fields.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.OffsiteServer.Config.Helpers
{
    /// <summary>
    /// Acts only as a container with no members of its own. Each nested class is initialized
    /// separately, no later than the first access to one of its static members.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// The C# class name is singular, while the table name stored in TableName is
        /// "UserAccounts".
        /// </summary>
        public static class UserAccount
        {
            /// <summary>
            /// Must stay the first static field, because static field initializers run in textual
            /// order. If it moved below the columns, each FullName would be built while TableName
            /// is still null, and string concatenation treats null as empty, giving
            /// ".UserAccountId" instead of "UserAccounts.UserAccountId". The field can also be
            /// reassigned, but that does not change any FullName already computed.
            /// </summary>
            public static string TableName = "UserAccounts";
            /// <summary>
            /// This is the table's only PrimaryKey column, and it is Text rather than Integer.
            /// UserAccountLocations has a column with the same name, but it is a separate
            /// FieldProperty whose FullName is "UserAccountLocations.UserAccountId", so FullName
            /// tells the two apart.
            /// </summary>
            public static FieldProperty UserAccountId = new FieldProperty() { Name = "UserAccountId", FullName = TableName + ".UserAccountId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty DisplayName = new FieldProperty() { Name = "DisplayName", FullName = TableName + ".DisplayName", FieldType = DataType.Text };
            public static FieldProperty CredentialId = new FieldProperty() { Name = "CredentialId", FullName = TableName + ".CredentialId", FieldType = DataType.Text };
            public static FieldProperty StorageQuota = new FieldProperty() { Name = "StorageQuota", FullName = TableName + ".StorageQuota", FieldType = DataType.Integer };
            public static FieldProperty GrantedId = new FieldProperty() { Name = "GrantedId", FullName = TableName + ".GrantedId", FieldType = DataType.Text };
            /// <summary>
            /// Active and UserAccountId are the only columns here with NotNull set; the other four
            /// leave it at FieldProperty's default.
            /// </summary>
            public static FieldProperty Active = new FieldProperty() { Name = "Active", FullName = TableName + ".Active", FieldType = DataType.Integer, NotNull = true };

            /// <summary>
            /// Declared after all the columns because it reads them during initialization; placed
            /// above them, it would capture six null entries. The order follows declaration order,
            /// and a new column is only included here if it is added to this list as well as
            /// declared.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                UserAccountId,
                DisplayName,
                CredentialId,
                StorageQuota,
                GrantedId,
                Active
            };
        }

        /// <summary>
        /// A two-column table keyed by text; both ProtectedDataId and Value are marked NotNull.
        /// </summary>
        public static class ProtectedData
        {
            public static string TableName = "ProtectedData";
            public static FieldProperty ProtectedDataId = new FieldProperty() { Name = "ProtectedDataId", FullName = TableName + ".ProtectedDataId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty Value = new FieldProperty() { Name = "Value", FullName = TableName + ".Value", FieldType = DataType.Text, NotNull = true };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                ProtectedDataId,
                Value
            };
        }

        /// <summary>
        /// This is the only table in the file where no column sets PrimaryKey, so this metadata
        /// marks no key for it. UserAccountId is required, while both location columns are Text and
        /// explicitly allow nulls.
        /// </summary>
        public static class UserAccountLocations
        {
            public static string TableName = "UserAccountLocations";
            public static FieldProperty UserAccountId = new FieldProperty() { Name = "UserAccountId", FullName = TableName + ".UserAccountId", FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// NotNull is written out as false here and on the next column, so these two columns
            /// allow nulls whatever default FieldProperty has.
            /// </summary>
            public static FieldProperty BackupLocationId = new FieldProperty() { Name = "BackupLocationId", FullName = TableName + ".BackupLocationId", FieldType = DataType.Text, NotNull = false };
            public static FieldProperty ReplicationBackupLocationId = new FieldProperty() { Name = "ReplicationBackupLocationId", FullName = TableName + ".ReplicationBackupLocationId", FieldType = DataType.Text, NotNull = false };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                UserAccountId,
                BackupLocationId,
                ReplicationBackupLocationId
            };
        }

        /// <summary>
        /// Seven columns keyed by a Text CredentialId. HashType and HashIterations are the only
        /// Integer columns, and apart from the key none is marked NotNull.
        /// </summary>
        public static class Credential
        {
            public static string TableName = "Credential";
            public static FieldProperty CredentialId = new FieldProperty() { Name = "CredentialId", FullName = TableName + ".CredentialId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty Type = new FieldProperty() { Name = "Type", FullName = TableName + ".Type", FieldType = DataType.Text };
            public static FieldProperty Username = new FieldProperty() { Name = "Username", FullName = TableName + ".Username", FieldType = DataType.Text };
            public static FieldProperty Password = new FieldProperty() { Name = "Password", FullName = TableName + ".Password", FieldType = DataType.Text };
            public static FieldProperty Domain = new FieldProperty() { Name = "Domain", FullName = TableName + ".Domain", FieldType = DataType.Text };
            public static FieldProperty HashType = new FieldProperty() { Name = "HashType", FullName = TableName + ".HashType", FieldType = DataType.Integer };
            public static FieldProperty HashIterations = new FieldProperty() { Name = "HashIterations", FullName = TableName + ".HashIterations", FieldType = DataType.Integer };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                CredentialId,
                Type,
                Username,
                Password,
                Domain,
                HashType,
                HashIterations
            };
        }

        /// <summary>
        /// The largest table in the file, with eighteen columns, and BackupLocationId is the only
        /// one marked NotNull.
        /// </summary>
        public static class BackupLocation
        {
            public static string TableName = "BackupLocation";
            public static FieldProperty BackupLocationId = new FieldProperty() { Name = "BackupLocationId", FullName = TableName + ".BackupLocationId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty Description = new FieldProperty() { Name = "Description", FullName = TableName + ".Description", FieldType = DataType.Text };
            public static FieldProperty LocationType = new FieldProperty() { Name = "LocationType", FullName = TableName + ".LocationType", FieldType = DataType.Text };
            public static FieldProperty VolumeSerialNumber = new FieldProperty() { Name = "VolumeSerialNumber", FullName = TableName + ".VolumeSerialNumber", FieldType = DataType.Text };
            public static FieldProperty VolumeName = new FieldProperty() { Name = "VolumeName", FullName = TableName + ".VolumeName", FieldType = DataType.Text };
            public static FieldProperty DeviceId = new FieldProperty() { Name = "DeviceId", FullName = TableName + ".DeviceId", FieldType = DataType.Text };
            /// <summary>
            /// The static field here is called Name, the same as FieldProperty's Name property.
            /// Inside the object initializer, Name = "Name" assigns the property of the new object,
            /// not this static field.
            /// </summary>
            public static FieldProperty Name = new FieldProperty() { Name = "Name", FullName = TableName + ".Name", FieldType = DataType.Text };
            /// <summary>
            /// The C# field is FileSystem, but the column text is "Filesystem" with a lower-case s.
            /// Code that reads Name or FullName gets "Filesystem", so a case-sensitive comparison
            /// against the C# spelling would not match.
            /// </summary>
            public static FieldProperty FileSystem = new FieldProperty() { Name = "Filesystem", FullName = TableName + ".Filesystem", FieldType = DataType.Text };
            public static FieldProperty Directory = new FieldProperty() { Name = "Directory", FullName = TableName + ".Directory", FieldType = DataType.Text };
            /// <summary>
            /// Size, ControlPort, DataPort and SeedingThreshold are the four Integer columns of
            /// this table; the rest are Text.
            /// </summary>
            public static FieldProperty Size = new FieldProperty() { Name = "Size", FullName = TableName + ".Size", FieldType = DataType.Integer };
            public static FieldProperty LastUsedDeviceId = new FieldProperty() { Name = "LastUsedDeviceId", FullName = TableName + ".LastUsedDeviceId", FieldType = DataType.Text };
            public static FieldProperty UncPath = new FieldProperty() { Name = "UncPath", FullName = TableName + ".UncPath", FieldType = DataType.Text };
            public static FieldProperty ServerAddress = new FieldProperty() { Name = "ServerAddress", FullName = TableName + ".ServerAddress", FieldType = DataType.Text };
            public static FieldProperty ControlPort = new FieldProperty() { Name = "ControlPort", FullName = TableName + ".ControlPort", FieldType = DataType.Integer };
            public static FieldProperty DataPort = new FieldProperty() { Name = "DataPort", FullName = TableName + ".DataPort", FieldType = DataType.Integer };
            public static FieldProperty SeedingThreshold = new FieldProperty() { Name = "SeedingThreshold", FullName = TableName + ".SeedingThreshold", FieldType = DataType.Integer };
            public static FieldProperty ServerType = new FieldProperty() { Name = "ServerType", FullName = TableName + ".ServerType", FieldType = DataType.Text };
            /// <summary>
            /// Text, the same type as Credential.CredentialId. The same column name also appears in
            /// ReplicationHost and Cluster, each with its own FullName, such as
            /// "Cluster.CredentialFk".
            /// </summary>
            public static FieldProperty CredentialFk = new FieldProperty() { Name = "CredentialFk", FullName = TableName + ".CredentialFk", FieldType = DataType.Text };

            /// <summary>
            /// Eighteen entries in declaration order, from the key BackupLocationId to
            /// CredentialFk.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                BackupLocationId,
                Description,
                LocationType,
                VolumeSerialNumber,
                VolumeName,
                DeviceId,
                Name,
                FileSystem,
                Directory,
                Size,
                LastUsedDeviceId,
                UncPath,
                ServerAddress,
                ControlPort,
                DataPort,
                SeedingThreshold,
                ServerType,
                CredentialFk
            };
        }

        /// <summary>
        /// Three columns: a Text key, an Integer RetentionDays and a Text Entity, with only the key
        /// marked NotNull.
        /// </summary>
        public static class EntityRetentionPolicy
        {
            public static string TableName = "EntityRetentionPolicy";
            public static FieldProperty EntityRetentionPolicyId = new FieldProperty() { Name = "EntityRetentionPolicyId", FullName = TableName + ".EntityRetentionPolicyId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty RetentionDays = new FieldProperty() { Name = "RetentionDays", FullName = TableName + ".RetentionDays", FieldType = DataType.Integer };
            public static FieldProperty Entity = new FieldProperty() { Name = "Entity", FullName = TableName + ".Entity", FieldType = DataType.Text };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                EntityRetentionPolicyId,
                RetentionDays,
                Entity
            };
        }

        /// <summary>
        /// Both columns are marked NotNull, and the enabled state is stored as an Integer rather
        /// than Text.
        /// </summary>
        public static class DataVerificationSetting
        {
            public static string TableName = "DataVerificationSetting";
            public static FieldProperty DataVerificationSettingId = new FieldProperty() { Name = "DataVerificationSettingId", FullName = TableName + ".DataVerificationSettingId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty DataVerificationSettingEnabled = new FieldProperty() { Name = "DataVerificationSettingEnabled", FullName = TableName + ".DataVerificationSettingEnabled", FieldType = DataType.Integer, NotNull = true };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                DataVerificationSettingId,
                DataVerificationSettingEnabled
            };
        }

        /// <summary>
        /// A key/value table keyed by a Text Key column marked NotNull.
        /// </summary>
        public static class Global
        {
            public static string TableName = "Global";
            public static FieldProperty Key = new FieldProperty() { Name = "Key", FullName = TableName + ".Key", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// Sets neither FieldType nor NotNull, so both keep whatever defaults FieldProperty
            /// defines. It is the only column in the file without an explicit FieldType.
            /// </summary>
            public static FieldProperty Value = new FieldProperty() { Name = "Value", FullName = TableName + ".Value" };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                Key,
                Value
            };
        }

        /// <summary>
        /// Fourteen columns keyed by a Text HostId. ClusterFk and CredentialFk are Text, the same
        /// type as Cluster.ClusterId and Credential.CredentialId.
        /// </summary>
        public static class ReplicationHost
        {
            public static string TableName = "ReplicationHost";
            public static FieldProperty HostId = new FieldProperty() { Name = "HostId", FullName = TableName + ".HostId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty HostName = new FieldProperty() { Name = "HostName", FullName = TableName + ".HostName", FieldType = DataType.Text };
            public static FieldProperty HostType = new FieldProperty() { Name = "HostType", FullName = TableName + ".HostType", FieldType = DataType.Text };
            public static FieldProperty HostLabel = new FieldProperty() { Name = "HostLabel", FullName = TableName + ".HostLabel", FieldType = DataType.Text };
            public static FieldProperty HostAddress = new FieldProperty() { Name = "HostAddress", FullName = TableName + ".HostAddress", FieldType = DataType.Text };
            public static FieldProperty HardwareId = new FieldProperty() { Name = "HardwareId", FullName = TableName + ".HardwareId", FieldType = DataType.Text };
            /// <summary>
            /// HostPorts is a single Text column, unlike the Integer ControlPort and DataPort in
            /// BackupLocation; Cluster.ClusterPorts is also Text.
            /// </summary>
            public static FieldProperty HostPorts = new FieldProperty() { Name = "HostPorts", FullName = TableName + ".HostPorts", FieldType = DataType.Text };
            public static FieldProperty ClusterFk = new FieldProperty() { Name = "ClusterFk", FullName = TableName + ".ClusterFk", FieldType = DataType.Text };
            public static FieldProperty CredentialFk = new FieldProperty() { Name = "CredentialFk", FullName = TableName + ".CredentialFk", FieldType = DataType.Text };
            /// <summary>
            /// This column and AccessibilityStatus, HostOperatingSystem and Removed are the four
            /// Integer columns; every other column in this table is Text, including Version.
            /// </summary>
            public static FieldProperty UseManagementServerConnection = new FieldProperty() { Name = "UseManagementServerConnection", FullName = TableName + ".UseManagementServerConnection", FieldType = DataType.Integer };
            public static FieldProperty Version = new FieldProperty() { Name = "Version", FullName = TableName + ".Version", FieldType = DataType.Text };
            public static FieldProperty AccessibilityStatus = new FieldProperty() { Name = "AccessibilityStatus", FullName = TableName + ".AccessibilityStatus", FieldType = DataType.Integer };
            public static FieldProperty HostOperatingSystem = new FieldProperty() { Name = "HostOperatingSystem", FullName = TableName + ".HostOperatingSystem", FieldType = DataType.Integer };
            public static FieldProperty Removed = new FieldProperty() { Name = "Removed", FullName = TableName + ".Removed", FieldType = DataType.Integer };

            /// <summary>
            /// Fourteen entries in declaration order, with HostId first.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                HostId,
                HostName,
                HostType,
                HostLabel,
                HostAddress,
                HardwareId,
                HostPorts,
                ClusterFk,
                CredentialFk,
                UseManagementServerConnection,
                Version,
                AccessibilityStatus,
                HostOperatingSystem,
                Removed
            };
        }

        /// <summary>
        /// Six columns keyed by a Text ClusterId; ClusterType is the only Integer column.
        /// </summary>
        public static class Cluster
        {
            public static string TableName = "Cluster";
            public static FieldProperty ClusterId = new FieldProperty() { Name = "ClusterId", FullName = TableName + ".ClusterId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty ClusterName = new FieldProperty() { Name = "ClusterName", FullName = TableName + ".ClusterName", FieldType = DataType.Text };
            public static FieldProperty ClusterAddress = new FieldProperty() { Name = "ClusterAddress", FullName = TableName + ".ClusterAddress", FieldType = DataType.Text };
            public static FieldProperty ClusterType = new FieldProperty() { Name = "ClusterType", FullName = TableName + ".ClusterType", FieldType = DataType.Integer };
            public static FieldProperty CredentialFk = new FieldProperty() { Name = "CredentialFk", FullName = TableName + ".CredentialFk", FieldType = DataType.Text };
            public static FieldProperty ClusterPorts = new FieldProperty() { Name = "ClusterPorts", FullName = TableName + ".ClusterPorts", FieldType = DataType.Text };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                ClusterId,
                ClusterName,
                ClusterAddress,
                ClusterType,
                CredentialFk,
                ClusterPorts
            };
        }

        /// <summary>
        /// Five columns whose key is named Id; no other column is marked NotNull.
        /// </summary>
        public static class AccountHostLink
        {
            public static string TableName = "AccountHostLink";
            public static FieldProperty Id = new FieldProperty() { Name = "Id", FullName = TableName + ".Id", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// Text, the same type as the UserAccountId columns in UserAccount and
            /// UserAccountLocations.
            /// </summary>
            public static FieldProperty AccountId = new FieldProperty() { Name = "AccountId", FullName = TableName + ".AccountId", FieldType = DataType.Text };
            /// <summary>
            /// Text, the same type as ReplicationHost.HostId.
            /// </summary>
            public static FieldProperty ReplicatonHostId = new FieldProperty() { Name = "ReplicatonHostId", FullName = TableName + ".ReplicatonHostId", FieldType = DataType.Text };
            /// <summary>
            /// Text, the same type as BackupLocation.BackupLocationId.
            /// </summary>
            public static FieldProperty BackupLocationFk = new FieldProperty() { Name = "BackupLocationFk", FullName = TableName + ".BackupLocationFk", FieldType = DataType.Text };
            /// <summary>
            /// The only Integer column in this table.
            /// </summary>
            public static FieldProperty IsDefault = new FieldProperty() { Name = "IsDefault", FullName = TableName + ".IsDefault", FieldType = DataType.Integer };

            /// <summary>
            /// Five entries in declaration order, with the key Id first.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                Id,
                AccountId,
                ReplicatonHostId,
                BackupLocationFk,
                IsDefault
            };
        }
    }
}
