/*
 * Describes, as static data, the tables and columns of a relational configuration store, so other
 * code can build SQL text and map rows from one set of names. Each nested class pairs a TableName
 * with one FieldProperty per column, giving the bare column Name, a qualified FullName of the form
 * Table.Column, a DataType, key and not-null flags and, on some columns, a DefaultValue or
 * ComparisonMode, then gathers those objects into a Fields list. Nothing here touches a database;
 * the one computed member, PoolGrouped, concatenates these names into a LEFT JOIN fragment. Each
 * class relies on C# running static initializers top to bottom: TableName, then columns, then
 * Fields.
 */
namespace Lannoto.Providers.Config.Helpers
{
    using System.Collections.Generic;
    using Lannoto.Contracts.Data.Database;
    using Lannoto.Contracts.Data.Database.Enums;

    /// <summary>
    /// Schema has no members of its own; it only nests one class per table, so a column is reached
    /// as Schema.Table.Column and its qualified text through FullName. Every member is a public
    /// static field without readonly, so code can reassign any of them at run time. A reassignment
    /// is not seen by values built earlier: each FullName string was interpolated once, and each
    /// Fields list holds the column objects it was first given.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Three columns, with VirtualMachineDbId the only one flagged as primary key and not-null.
        /// Username and PasswordFk set just a name, a FullName and a type, so their key, not-null,
        /// default and case flags keep whatever a new FieldProperty starts with.
        /// </summary>
        public static class VmwareGuestCredential
        {
            /// <summary>
            /// Must stay above the columns. Each FullName interpolates TableName when its
            /// initializer runs, and C# runs static initializers in textual order; moved below a
            /// column, TableName would still be null at that moment, interpolating null yields an
            /// empty string, and that column's FullName would come out as ".VirtualMachineDbId".
            /// The same ordering holds in every table class below.
            /// </summary>
            public static string TableName = "VmwareGuestCredential";

            /// <summary>
            /// Shares its member name with VirtualMachine.VirtualMachineDbId but not its column:
            /// here Name is "VirtualMachineDbId", there it is "VirtualMachineId". Code that built
            /// SQL from the member name instead of from Name or FullName would point at the wrong
            /// column in one of the two tables.
            /// </summary>
            public static FieldProperty VirtualMachineDbId = new FieldProperty
            {
                Name       = "VirtualMachineDbId",
                FullName   = $"{TableName}.VirtualMachineDbId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty Username = new FieldProperty
            {
                Name      = "Username",
                FullName  = $"{TableName}.Username",
                FieldType = DataType.Int
            };

            public static FieldProperty PasswordFk = new FieldProperty
            {
                Name      = "PasswordFk",
                FullName  = $"{TableName}.PasswordFk",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Collects the three column objects above, in declaration order, as a List exposed
            /// through IEnumerable. It must come after the columns: a static field read by an
            /// earlier initializer is still null, so a column declared below this point would
            /// appear in the list as a null entry. A column added to the table must be added here
            /// as well, or code that walks Fields will not see it.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineDbId,
                Username,
                PasswordFk
            };
        }

        /// <summary>
        /// Four columns keyed by the first, which alone is flagged primary key and not-null. The
        /// other three carry only name and type, so nothing here marks them as required or gives
        /// them a default.
        /// </summary>
        public static class LannotoUser
        {
            public static string TableName = "LannotoUser";

            public static FieldProperty LannotoUserId = new FieldProperty
            {
                Name       = "LannotoUserId",
                FullName   = $"{TableName}.LannotoUserId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty HostIdOrLocalhost = new FieldProperty
            {
                Name      = "HostIdOrLocalhost",
                FullName  = $"{TableName}.HostIdOrLocalhost",
                FieldType = DataType.Int
            };

            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            public static FieldProperty LastUsed = new FieldProperty
            {
                Name      = "LastUsed",
                FullName  = $"{TableName}.LastUsed",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Lists the four columns in declaration order, key first.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                LannotoUserId,
                HostIdOrLocalhost,
                CredentialFk,
                LastUsed
            };
        }

        /// <summary>
        /// Twenty-eight columns keyed by HostId, all listed in Fields in the order they are
        /// declared. HostName, HostLabel, HostAddress and HostSsoAddress are the only ones here
        /// that set CaseSensitivity, each to ComparisonMode.OrdinalIgnoreCase; the other columns
        /// leave that property at FieldProperty's starting value.
        /// </summary>
        public static class Host
        {
            public static string TableName = "Host";

            public static FieldProperty HostId = new FieldProperty
            {
                Name       = "HostId",
                FullName   = $"{TableName}.HostId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// CaseSensitivity is only recorded here; whatever compares HostName values has to read
            /// the flag and apply it. Under an ignore-case ordinal rule, a stored "Node-01" and a
            /// lookup of "NODE-01" count as the same name, so a lookup that honours the flag finds
            /// the row either way. HostType and HostPorts, which leave the flag unset, get no such
            /// treatment.
            /// </summary>
            public static FieldProperty HostName = new FieldProperty
            {
                Name            = "HostName",
                FullName        = $"{TableName}.HostName",
                FieldType       = DataType.Int,
                CaseSensitivity = ComparisonMode.OrdinalIgnoreCase
            };

            public static FieldProperty HostType = new FieldProperty
            {
                Name      = "HostType",
                FullName  = $"{TableName}.HostType",
                FieldType = DataType.Int
            };

            public static FieldProperty HostLabel = new FieldProperty
            {
                Name            = "HostLabel",
                FullName        = $"{TableName}.HostLabel",
                FieldType       = DataType.Int,
                CaseSensitivity = ComparisonMode.OrdinalIgnoreCase
            };

            public static FieldProperty HostAddress = new FieldProperty
            {
                Name            = "HostAddress",
                FullName        = $"{TableName}.HostAddress",
                FieldType       = DataType.Int,
                CaseSensitivity = ComparisonMode.OrdinalIgnoreCase
            };

            public static FieldProperty HostSsoAddress = new FieldProperty
            {
                Name            = "HostSsoAddress",
                FullName        = $"{TableName}.HostSsoAddress",
                FieldType       = DataType.Int,
                CaseSensitivity = ComparisonMode.OrdinalIgnoreCase
            };

            public static FieldProperty HostPorts = new FieldProperty
            {
                Name      = "HostPorts",
                FullName  = $"{TableName}.HostPorts",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Host mixes DataType.Int and DataType.Integer, two separate enum members; nine of its
            /// columns, starting with this one, use Integer and the rest use Int. Code reading
            /// FieldType sees the two as different values, so the exact member has to be copied
            /// when a column is added, moved or duplicated into another table.
            /// </summary>
            public static FieldProperty AutoBackupAllVms = new FieldProperty
            {
                Name      = "AutoBackupAllVms",
                FullName  = $"{TableName}.AutoBackupAllVms",
                FieldType = DataType.Integer
            };

            public static FieldProperty EncryptionKeyOverride = new FieldProperty
            {
                Name      = "EncryptionKeyOverride",
                FullName  = $"{TableName}.EncryptionKeyOverride",
                FieldType = DataType.Int
            };

            public static FieldProperty AuthenticationToken = new FieldProperty
            {
                Name      = "AuthenticationToken",
                FullName  = $"{TableName}.AuthenticationToken",
                FieldType = DataType.Int
            };

            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            public static FieldProperty PrimaryBackupLocationPoolFk = new FieldProperty
            {
                Name      = "PrimaryBackupLocationPoolFk",
                FullName  = $"{TableName}.PrimaryBackupLocationPoolFk",
                FieldType = DataType.Int
            };

            public static FieldProperty SecondaryBackupLocationPoolFk = new FieldProperty
            {
                Name      = "SecondaryBackupLocationPoolFk",
                FullName  = $"{TableName}.SecondaryBackupLocationPoolFk",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterFk = new FieldProperty
            {
                Name      = "ClusterFk",
                FullName  = $"{TableName}.ClusterFk",
                FieldType = DataType.Int
            };

            public static FieldProperty LicenseKeyFk = new FieldProperty
            {
                Name      = "LicenseKeyFk",
                FullName  = $"{TableName}.LicenseKeyFk",
                FieldType = DataType.Int
            };

            public static FieldProperty HardwareId = new FieldProperty
            {
                Name      = "HardwareId",
                FullName  = $"{TableName}.HardwareId",
                FieldType = DataType.Int
            };

            public static FieldProperty ExternalIdentifier = new FieldProperty
            {
                Name      = "ExternalIdentifier",
                FullName  = $"{TableName}.ExternalIdentifier",
                FieldType = DataType.Int
            };

            public static FieldProperty UseManagementServerConnection = new FieldProperty
            {
                Name      = "UseManagementServerConnection",
                FullName  = $"{TableName}.UseManagementServerConnection",
                FieldType = DataType.Integer
            };

            public static FieldProperty Version = new FieldProperty
            {
                Name      = "Version",
                FullName  = $"{TableName}.Version",
                FieldType = DataType.Int
            };

            public static FieldProperty AccessibilityStatus = new FieldProperty
            {
                Name      = "AccessibilityStatus",
                FullName  = $"{TableName}.AccessibilityStatus",
                FieldType = DataType.Integer
            };

            public static FieldProperty Removed = new FieldProperty
            {
                Name      = "Removed",
                FullName  = $"{TableName}.Removed",
                FieldType = DataType.Integer
            };

            public static FieldProperty MaxConcurrency = new FieldProperty
            {
                Name      = "MaxConcurrency",
                FullName  = $"{TableName}.MaxConcurrency",
                FieldType = DataType.Integer
            };

            public static FieldProperty MaxOffsiteConcurrency = new FieldProperty
            {
                Name      = "MaxOffsiteConcurrency",
                FullName  = $"{TableName}.MaxOffsiteConcurrency",
                FieldType = DataType.Integer
            };

            public static FieldProperty ManagedByBackupAgentFk = new FieldProperty
            {
                Name      = "ManagedByBackupAgentFk",
                FullName  = $"{TableName}.ManagedByBackupAgentFk",
                FieldType = DataType.Int
            };

            public static FieldProperty HostOperatingSystem = new FieldProperty
            {
                Name      = "HostOperatingSystem",
                FullName  = $"{TableName}.HostOperatingSystem",
                FieldType = DataType.Integer
            };

            public static FieldProperty RestoreOnly = new FieldProperty
            {
                Name      = "RestoreOnly",
                FullName  = $"{TableName}.RestoreOnly",
                FieldType = DataType.Integer
            };

            public static FieldProperty IsAzureStackHci = new FieldProperty
            {
                Name      = "IsAzureStackHci",
                FullName  = $"{TableName}.IsAzureStackHci",
                FieldType = DataType.Integer
            };

            public static FieldProperty FleecingStorage = new FieldProperty
            {
                Name      = "FleecingStorage",
                FullName  = $"{TableName}.FleecingStorage",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Holds all 28 Host columns, HostId through FleecingStorage, in declaration order. A
            /// column added to the class but not to this list is reachable only by naming it
            /// directly.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                HostId,
                HostName,
                HostType,
                HostLabel,
                HostAddress,
                HostSsoAddress,
                HostPorts,
                AutoBackupAllVms,
                EncryptionKeyOverride,
                AuthenticationToken,
                CredentialFk,
                PrimaryBackupLocationPoolFk,
                SecondaryBackupLocationPoolFk,
                ClusterFk,
                LicenseKeyFk,
                HardwareId,
                ExternalIdentifier,
                UseManagementServerConnection,
                Version,
                AccessibilityStatus,
                Removed,
                MaxConcurrency,
                MaxOffsiteConcurrency,
                ManagedByBackupAgentFk,
                HostOperatingSystem,
                RestoreOnly,
                IsAzureStackHci,
                FleecingStorage
            };
        }

        /// <summary>
        /// Ten columns keyed by ClusterId; only ClusterType and ClusterSsoUseDefaultCertificate use
        /// DataType.Integer. None of its columns sets CaseSensitivity, unlike HostAddress and
        /// HostSsoAddress on Host.
        /// </summary>
        public static class Cluster
        {
            public static string TableName = "Cluster";

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name       = "ClusterId",
                FullName   = $"{TableName}.ClusterId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty ClusterName = new FieldProperty
            {
                Name      = "ClusterName",
                FullName  = $"{TableName}.ClusterName",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterAddress = new FieldProperty
            {
                Name      = "ClusterAddress",
                FullName  = $"{TableName}.ClusterAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterType = new FieldProperty
            {
                Name      = "ClusterType",
                FullName  = $"{TableName}.ClusterType",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Column names repeat across tables: Host, BackupLocation, NotificationServer and
            /// BackupAgent each have a column also named "CredentialFk". Only FullName, here
            /// "Cluster.CredentialFk", keeps them apart in a query that joins two of these tables;
            /// an unqualified column name present in two joined tables is ambiguous in SQL.
            /// </summary>
            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterSsoAddress = new FieldProperty
            {
                Name      = "ClusterSsoAddress",
                FullName  = $"{TableName}.ClusterSsoAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterSsoCertificatePath = new FieldProperty
            {
                Name      = "ClusterSsoCertificatePath",
                FullName  = $"{TableName}.ClusterSsoCertificatePath",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterSsoCertificatePrivateKeyPassword = new FieldProperty
            {
                Name      = "ClusterSsoCertificatePrivateKeyPassword",
                FullName  = $"{TableName}.ClusterSsoCertificatePrivateKeyPassword",
                FieldType = DataType.Int
            };

            public static FieldProperty ClusterSsoUseDefaultCertificate = new FieldProperty
            {
                Name      = "ClusterSsoUseDefaultCertificate",
                FullName  = $"{TableName}.ClusterSsoUseDefaultCertificate",
                FieldType = DataType.Integer
            };

            public static FieldProperty ClusterPorts = new FieldProperty
            {
                Name      = "ClusterPorts",
                FullName  = $"{TableName}.ClusterPorts",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Lists all ten columns in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ClusterId,
                ClusterName,
                ClusterAddress,
                ClusterType,
                CredentialFk,
                ClusterSsoAddress,
                ClusterSsoCertificatePath,
                ClusterSsoCertificatePrivateKeyPassword,
                ClusterSsoUseDefaultCertificate,
                ClusterPorts
            };
        }

        /// <summary>
        /// Twelve columns keyed by the member VirtualMachineDbId, whose column is named
        /// "VirtualMachineId". VirtualMachineOffsiteLocationPool.PoolGrouped reads both TableName
        /// and that key's Name from this class when it builds its join, so renaming either changes
        /// the SQL it returns.
        /// </summary>
        public static class VirtualMachine
        {
            public static string TableName = "VirtualMachine";

            /// <summary>
            /// Member name and column name differ: SQL built from Name or FullName uses
            /// "VirtualMachineId" and "VirtualMachine.VirtualMachineId", never
            /// "VirtualMachineDbId". Changing this Name also changes the ON clause of PoolGrouped,
            /// which reads it on every call.
            /// </summary>
            public static FieldProperty VirtualMachineDbId = new FieldProperty
            {
                Name       = "VirtualMachineId",
                FullName   = $"{TableName}.VirtualMachineId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// The same column Name, "VirtualMachineSystemId", is also part of ResetFlag's
            /// composite key; the two are separate FieldProperty objects with separate FullNames.
            /// </summary>
            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name      = "VirtualMachineSystemId",
                FullName  = $"{TableName}.VirtualMachineSystemId",
                FieldType = DataType.Int
            };

            public static FieldProperty HostFk = new FieldProperty
            {
                Name      = "HostFk",
                FullName  = $"{TableName}.HostFk",
                FieldType = DataType.Int
            };

            public static FieldProperty LicenseKeyFk = new FieldProperty
            {
                Name      = "LicenseKeyFk",
                FullName  = $"{TableName}.LicenseKeyFk",
                FieldType = DataType.Int
            };

            public static FieldProperty LicenseLastUpdateDate = new FieldProperty
            {
                Name      = "LicenseLastUpdateDate",
                FullName  = $"{TableName}.LicenseLastUpdateDate",
                FieldType = DataType.Int
            };

            public static FieldProperty VirtualMachineName = new FieldProperty
            {
                Name      = "VirtualMachineName",
                FullName  = $"{TableName}.VirtualMachineName",
                FieldType = DataType.Int
            };

            public static FieldProperty VirtualMachineType = new FieldProperty
            {
                Name      = "VirtualMachineType",
                FullName  = $"{TableName}.VirtualMachineType",
                FieldType = DataType.Int
            };

            public static FieldProperty LastKnowNodeCache = new FieldProperty
            {
                Name      = "LastKnowNodeCache",
                FullName  = $"{TableName}.LastKnowNodeCache",
                FieldType = DataType.Int
            };

            public static FieldProperty EncryptionKeyOverride = new FieldProperty
            {
                Name      = "EncryptionKeyOverride",
                FullName  = $"{TableName}.EncryptionKeyOverride",
                FieldType = DataType.Int,
            };

            public static FieldProperty PrimaryBackupLocationPoolFk = new FieldProperty
            {
                Name      = "PrimaryBackupLocationPoolFk",
                FullName  = $"{TableName}.PrimaryBackupLocationPoolFk",
                FieldType = DataType.Int
            };

            public static FieldProperty ReplicationBackupLocationPoolFk = new FieldProperty
            {
                Name      = "ReplicationBackupLocationPoolFk",
                FullName  = $"{TableName}.ReplicationBackupLocationPoolFk",
                FieldType = DataType.Int
            };

            /// <summary>
            /// DefaultValue is the C# bool false while FieldType is DataType.Integer; turning that
            /// value into column content is left to the code that reads DefaultValue.
            /// VirtualMachineOffsiteLocationPool.AddedAsDefault and BackupSchedule.IsDefault are
            /// set up the same way.
            /// </summary>
            public static FieldProperty PrimaryLocationIsDefault = new FieldProperty
            {
                Name         = "PrimaryLocationIsDefault",
                FullName     = $"{TableName}.PrimaryLocationIsDefault",
                FieldType    = DataType.Integer,
                DefaultValue = false
            };

            /// <summary>
            /// Holds all twelve columns, but PrimaryLocationIsDefault comes before
            /// ReplicationBackupLocationPoolFk here, the reverse of the member order. Code that
            /// matches Fields by position, such as lining up parameters or reader ordinals, sees
            /// this list order rather than the declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineDbId,
                VirtualMachineSystemId,
                HostFk,
                LicenseKeyFk,
                LicenseLastUpdateDate,
                VirtualMachineName,
                VirtualMachineType,
                LastKnowNodeCache,
                EncryptionKeyOverride,
                PrimaryBackupLocationPoolFk,
                PrimaryLocationIsDefault,
                ReplicationBackupLocationPoolFk
            };
        }

        /// <summary>
        /// Thirty-three columns in a table stored under the plural name
        /// "VirtualMachineBackupSettings", while the class name is singular, so only TableName
        /// gives the right text. No column but the key sets NotNull, and the three GfsArchive
        /// columns are the only ones with a DefaultValue.
        /// </summary>
        public static class VirtualMachineBackupSetting
        {
            public static string TableName = "VirtualMachineBackupSettings";

            /// <summary>
            /// Named VmDatabaseId in code but stored as column "VmBackupSettingId", so FullName
            /// reads "VirtualMachineBackupSettings.VmBackupSettingId". It is the only column in
            /// this table flagged as key or not-null.
            /// </summary>
            public static FieldProperty VmDatabaseId = new FieldProperty
            {
                Name       = "VmBackupSettingId",
                FullName   = $"{TableName}.VmBackupSettingId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty ReverseDeltaResetCount = new FieldProperty
            {
                Name      = "ReverseDeltaResetCount",
                FullName  = $"{TableName}.ReverseDeltaResetCount",
                FieldType = DataType.Integer
            };

            public static FieldProperty ReverseDelta = new FieldProperty
            {
                Name      = "ReverseDelta",
                FullName  = $"{TableName}.ReverseDelta",
                FieldType = DataType.Integer
            };

            public static FieldProperty UseCompression = new FieldProperty
            {
                Name      = "UseCompression",
                FullName  = $"{TableName}.UseCompression",
                FieldType = DataType.Integer
            };

            public static FieldProperty UseEncryption = new FieldProperty
            {
                Name      = "UseEncryption",
                FullName  = $"{TableName}.UseEncryption",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Column names keep upper-case acronyms that the member names drop: BackupIsos is
            /// stored as "BackupISOs", FailOnIsos as "FailOnISOs", SkipVss as "SkipVSS" and
            /// VssAgentStatus as "VSSAgentStatus". Whether a lookup by the member spelling would
            /// still match depends on the engine's identifier rules, so SQL text should come from
            /// Name or FullName.
            /// </summary>
            public static FieldProperty BackupIsos = new FieldProperty
            {
                Name      = "BackupISOs",
                FullName  = $"{TableName}.BackupISOs",
                FieldType = DataType.Integer
            };

            public static FieldProperty FailOnIsos = new FieldProperty
            {
                Name      = "FailOnISOs",
                FullName  = $"{TableName}.FailOnISOs",
                FieldType = DataType.Integer
            };

            public static FieldProperty SkipVss = new FieldProperty
            {
                Name      = "SkipVSS",
                FullName  = $"{TableName}.SkipVSS",
                FieldType = DataType.Integer
            };

            public static FieldProperty TruncateLogs = new FieldProperty
            {
                Name      = "TruncateLogs",
                FullName  = $"{TableName}.TruncateLogs",
                FieldType = DataType.Integer
            };

            public static FieldProperty VssAgentStatus = new FieldProperty
            {
                Name      = "VSSAgentStatus",
                FullName  = $"{TableName}.VSSAgentStatus",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Shares its Name with RetentionPolicy.RetentionDays, but here it is not flagged
            /// not-null, whereas that one is.
            /// </summary>
            public static FieldProperty RetentionDays = new FieldProperty
            {
                Name      = "RetentionDays",
                FullName  = $"{TableName}.RetentionDays",
                FieldType = DataType.Integer
            };

            public static FieldProperty SecondaryRetentionDays = new FieldProperty
            {
                Name      = "SecondaryRetentionDays",
                FullName  = $"{TableName}.SecondaryRetentionDays",
                FieldType = DataType.Integer
            };

            public static FieldProperty SecondaryRetentionIsImmutable = new FieldProperty
            {
                Name      = "SecondaryRetentionIsImmutable",
                FullName  = $"{TableName}.SecondaryRetentionIsImmutable",
                FieldType = DataType.Integer
            };

            public static FieldProperty OverwriteOnNextBackup = new FieldProperty
            {
                Name      = "OverwriteOnNextBackup",
                FullName  = $"{TableName}.OverwriteOnNextBackup",
                FieldType = DataType.Integer
            };

            public static FieldProperty ExcludedVirtualDiskList = new FieldProperty
            {
                Name      = "ExcludedVirtualDiskList",
                FullName  = $"{TableName}.ExcludedVirtualDiskList",
                FieldType = DataType.Int
            };

            public static FieldProperty CbtEnabled = new FieldProperty
            {
                Name      = "CbtEnabled",
                FullName  = $"{TableName}.CbtEnabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty AutoEnableCbt = new FieldProperty
            {
                Name      = "AutoEnableCbt",
                FullName  = $"{TableName}.AutoEnableCbt",
                FieldType = DataType.Integer
            };

            public static FieldProperty BackupVersionFormat = new FieldProperty
            {
                Name      = "BackupVersionFormat",
                FullName  = $"{TableName}.BackupVersionFormat",
                FieldType = DataType.Integer
            };

            public static FieldProperty DedupEnabled = new FieldProperty
            {
                Name      = "DedupEnabled",
                FullName  = $"{TableName}.DedupEnabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty CmcConfigurationTemplateVersionGuid = new FieldProperty
            {
                Name      = "CmcConfigurationTemplateVersionGuid",
                FullName  = $"{TableName}.CmcConfigurationTemplateVersionGuid",
                FieldType = DataType.Int
            };

            public static FieldProperty CmcConfigurationTemplateStatus = new FieldProperty
            {
                Name      = "CmcConfigurationTemplateStatus",
                FullName  = $"{TableName}.CmcConfigurationTemplateStatus",
                FieldType = DataType.Integer
            };

            public static FieldProperty LastAttemptedTemplateAssignmentDate = new FieldProperty
            {
                Name      = "LastAttemptedTemplateAssignmentDate",
                FullName  = $"{TableName}.LastAttemptedTemplateAssignmentDate",
                FieldType = DataType.Int
            };

            public static FieldProperty DataVerificationEnabled = new FieldProperty
            {
                Name      = "DataVerificationEnabled",
                FullName  = $"{TableName}.DataVerificationEnabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty CdpEnabled = new FieldProperty
            {
                Name      = "CdpEnabled",
                FullName  = $"{TableName}.CdpEnabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty ReplicationEnabled = new FieldProperty
            {
                Name      = "ReplicationEnabled",
                FullName  = $"{TableName}.ReplicationEnabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty ReplicationActive = new FieldProperty
            {
                Name      = "ReplicationActive",
                FullName  = $"{TableName}.ReplicationActive",
                FieldType = DataType.Integer
            };

            public static FieldProperty CdpFrequency = new FieldProperty
            {
                Name      = "CdpFrequency",
                FullName  = $"{TableName}.CdpFrequency",
                FieldType = DataType.Integer
            };

            public static FieldProperty CdpAppConsistency = new FieldProperty
            {
                Name      = "CdpAppConsistency",
                FullName  = $"{TableName}.CdpAppConsistency",
                FieldType = DataType.Integer
            };

            public static FieldProperty GfsArchivalPolicy = new FieldProperty
            {
                Name      = "GfsArchivalPolicy",
                FullName  = $"{TableName}.GfsArchivalPolicy",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// The default of 12 is recorded twice, here and on RetentionPolicy.GfsArchiveWeekly,
            /// and the same holds for 12 on the monthly column and 2 on the yearly one. The copies
            /// are independent objects, so changing a default in one table leaves the other
            /// unchanged.
            /// </summary>
            public static FieldProperty GfsArchiveWeekly = new FieldProperty()
            {
                Name         = "GfsArchiveWeekly",
                FullName     = $"{TableName}.GfsArchiveWeekly",
                FieldType    = DataType.Integer,
                DefaultValue = 12
            };

            /// <summary>
            /// Defaults to 12 like the weekly column; none of the three GfsArchive columns in this
            /// table is flagged not-null, unlike RetentionPolicy's yearly column.
            /// </summary>
            public static FieldProperty GfsArchiveMonthly = new FieldProperty()
            {
                Name         = "GfsArchiveMonthly",
                FullName     = $"{TableName}.GfsArchiveMonthly",
                FieldType    = DataType.Integer,
                DefaultValue = 12
            };

            /// <summary>
            /// Defaults to 2, against 12 for the weekly and monthly counts above.
            /// </summary>
            public static FieldProperty GfsArchiveYearly = new FieldProperty()
            {
                Name         = "GfsArchiveYearly",
                FullName     = $"{TableName}.GfsArchiveYearly",
                FieldType    = DataType.Integer,
                DefaultValue = 2
            };

            public static FieldProperty ReplicationTargetHostId = new FieldProperty()
            {
                Name      = "ReplicationTargetHostId",
                FullName  = $"{TableName}.ReplicationTargetHostId",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Holds all 33 columns, key first. ReplicationEnabled and ReplicationActive sit after
            /// GfsArchiveYearly here although they are declared right after CdpEnabled, and
            /// ReplicationTargetHostId closes the list, so position-based consumers see this order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VmDatabaseId,
                ReverseDeltaResetCount,
                ReverseDelta,
                UseCompression,
                UseEncryption,
                BackupIsos,
                FailOnIsos,
                SkipVss,
                TruncateLogs,
                VssAgentStatus,
                RetentionDays,
                SecondaryRetentionDays,
                SecondaryRetentionIsImmutable,
                OverwriteOnNextBackup,
                ExcludedVirtualDiskList,
                CbtEnabled,
                AutoEnableCbt,
                BackupVersionFormat,
                DedupEnabled,
                CmcConfigurationTemplateVersionGuid,
                CmcConfigurationTemplateStatus,
                LastAttemptedTemplateAssignmentDate,
                DataVerificationEnabled,
                CdpEnabled,
                CdpFrequency,
                CdpAppConsistency,
                GfsArchivalPolicy,
                GfsArchiveWeekly,
                GfsArchiveMonthly,
                GfsArchiveYearly,
                ReplicationEnabled,
                ReplicationActive,
                ReplicationTargetHostId
            };
        }

        /// <summary>
        /// Four columns keyed by VirtualMachineOffsiteLocationPoolId, plus PoolGrouped, a read-only
        /// property that turns VirtualMachineFk and BackupLocationPoolFk into a grouped LEFT JOIN
        /// against VirtualMachine. The property depends on VirtualMachine.TableName and
        /// VirtualMachine.VirtualMachineDbId.Name as well as on this class's own names.
        /// </summary>
        public static class VirtualMachineOffsiteLocationPool
        {
            /// <summary>
            /// PoolGrouped reads this value on each call, so unlike the FullName strings below,
            /// which were fixed at initialization, the join text would follow a later reassignment
            /// of TableName.
            /// </summary>
            public static string TableName = "VirtualMachineOffsiteLocationPool";

            /// <summary>
            /// Gives a stringified version of a grouped concatenated ids of the offsite locations of a vm.
            /// </summary>
            public static string PoolGrouped
            {
                // Builds a new string on each read instead of caching one. It can use
                // VirtualMachineFk and BackupLocationPoolFk although they are declared further
                // down, because the getter runs only after the class's static fields have been
                // initialized; a field initializer at this position reading them would see null.
                get
                {
                    // With the current names this returns: LEFT JOIN (Select
                    // GROUP_CONCAT(BackupLocationPoolFk) as SecondaryPoolIds, VirtualMachineFk
                    // FROM VirtualMachineOffsiteLocationPool GROUP BY VirtualMachineFk) as
                    // Secondary ON Secondary.VirtualMachineFk = VirtualMachine.VirtualMachineId,
                    // followed by a trailing space so more clauses can be appended. The enclosing
                    // query must already name VirtualMachine in its FROM. A machine with pool ids
                    // 3 and 5 gets one SecondaryPoolIds value joining both with the engine's
                    // default separator; one with no rows still appears, with SecondaryPoolIds
                    // NULL.
                    return $"LEFT JOIN (Select GROUP_CONCAT(" + BackupLocationPoolFk.Name + ") as SecondaryPoolIds, " + VirtualMachineFk.Name + " FROM "
                        + TableName + " GROUP BY " + VirtualMachineFk.Name + ") as " +
                        $"Secondary ON Secondary.{VirtualMachineFk.Name} = {Schema.VirtualMachine.TableName}.{Schema.VirtualMachine.VirtualMachineDbId.Name} ";
                }
            }

            public static FieldProperty VirtualMachineOffsiteLocationPoolId = new FieldProperty
            {
                Name       = "VirtualMachineOffsiteLocationPoolId",
                FullName   = $"{TableName}.VirtualMachineOffsiteLocationPoolId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty VirtualMachineFk = new FieldProperty
            {
                Name      = "VirtualMachineFk",
                FullName  = $"{TableName}.VirtualMachineFk",
                FieldType = DataType.Int
            };

            public static FieldProperty BackupLocationPoolFk = new FieldProperty
            {
                Name      = "BackupLocationPoolFk",
                FullName  = $"{TableName}.BackupLocationPoolFk",
                FieldType = DataType.Int
            };

            /// <summary>
            /// DefaultValue false on an Integer column, as with
            /// VirtualMachine.PrimaryLocationIsDefault.
            /// </summary>
            public static FieldProperty AddedAsDefault = new FieldProperty()
            {
                Name         = "AddedAsDefault",
                FullName     = $"{TableName}.AddedAsDefault",
                FieldType    = DataType.Integer,
                DefaultValue = false
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineOffsiteLocationPoolId,
                VirtualMachineFk,
                BackupLocationPoolFk,
                AddedAsDefault
            };
        }

        /// <summary>
        /// Sixteen columns keyed by BackupScheduleId. Primary and Secondary variants come in pairs:
        /// Days, stored as "PrimaryDays", with SecondaryDays, and the Primary job operation and
        /// sub-operation types with their Secondary counterparts. IsDefault is the only column with
        /// a DefaultValue.
        /// </summary>
        public static class BackupSchedule
        {
            public static string TableName = "BackupSchedule";

            public static FieldProperty BackupScheduleId = new FieldProperty
            {
                Name       = "BackupScheduleId",
                FullName   = $"{TableName}.BackupScheduleId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// Member Days maps to column "PrimaryDays"; the Primary prefix that SQL text needs is
            /// visible only in Name and in FullName, "BackupSchedule.PrimaryDays".
            /// </summary>
            public static FieldProperty Days = new FieldProperty
            {
                Name      = "PrimaryDays",
                FullName  = $"{TableName}.PrimaryDays",
                FieldType = DataType.Int
            };

            public static FieldProperty SecondaryDays = new FieldProperty
            {
                Name      = "SecondaryDays",
                FullName  = $"{TableName}.SecondaryDays",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Start time is split into two Integer columns, hour here and minute in StartMinute,
            /// the same split that NotificationSetting uses for its digest and status-email times.
            /// </summary>
            public static FieldProperty StartHour = new FieldProperty
            {
                Name      = "StartHour",
                FullName  = $"{TableName}.StartHour",
                FieldType = DataType.Integer
            };

            public static FieldProperty StartMinute = new FieldProperty
            {
                Name      = "StartMinute",
                FullName  = $"{TableName}.StartMinute",
                FieldType = DataType.Integer
            };

            public static FieldProperty ScheduleType = new FieldProperty
            {
                Name      = "ScheduleType",
                FullName  = $"{TableName}.ScheduleType",
                FieldType = DataType.Int,
            };

            public static FieldProperty Enabled = new FieldProperty
            {
                Name      = "Enabled",
                FullName  = $"{TableName}.Enabled",
                FieldType = DataType.Integer
            };

            public static FieldProperty DayOfMonth = new FieldProperty
            {
                Name      = "DayOfMonth",
                FullName  = $"{TableName}.DayOfMonth",
                FieldType = DataType.Integer,
            };

            public static FieldProperty SecondaryMonthly = new FieldProperty
            {
                Name      = "SecondaryMonthly",
                FullName  = $"{TableName}.SecondaryMonthly",
                FieldType = DataType.Integer
            };

            public static FieldProperty PrimaryJobOperationType = new FieldProperty
            {
                Name      = "PrimaryJobOperationType",
                FullName  = $"{TableName}.PrimaryJobOperationType",
                FieldType = DataType.Int
            };

            public static FieldProperty PrimaryJobSubOperationType = new FieldProperty
            {
                Name      = "PrimaryJobSubOperationType",
                FullName  = $"{TableName}.PrimaryJobSubOperationType",
                FieldType = DataType.Int
            };

            public static FieldProperty SecondaryJobOperationType = new FieldProperty
            {
                Name      = "SecondaryJobOperationType",
                FullName  = $"{TableName}.SecondaryJobOperationType",
                FieldType = DataType.Int
            };

            public static FieldProperty SecondaryJobSubOperationType = new FieldProperty
            {
                Name      = "SecondaryJobSubOperationType",
                FullName  = $"{TableName}.SecondaryJobSubOperationType",
                FieldType = DataType.Int
            };

            public static FieldProperty ScheduleHostType = new FieldProperty
            {
                Name      = "ScheduleHostType",
                FullName  = $"{TableName}.ScheduleHostType",
                FieldType = DataType.Int,
            };

            public static FieldProperty Cmc = new FieldProperty
            {
                Name      = "Cmc",
                FullName  = $"{TableName}.Cmc",
                FieldType = DataType.Integer,
            };

            public static FieldProperty IsDefault = new FieldProperty
            {
                Name         = "IsDefault",
                FullName     = $"{TableName}.IsDefault",
                FieldType    = DataType.Integer,
                DefaultValue = false
            };

            /// <summary>
            /// All sixteen columns, but SecondaryJobOperationType and SecondaryJobSubOperationType
            /// come last, after IsDefault, rather than next to the Primary pair as in the
            /// declarations.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupScheduleId,
                Days,
                SecondaryDays,
                StartHour,
                StartMinute,
                ScheduleType,
                Enabled,
                DayOfMonth,
                SecondaryMonthly,
                PrimaryJobOperationType,
                PrimaryJobSubOperationType,
                ScheduleHostType,
                Cmc,
                IsDefault,
                SecondaryJobOperationType,
                SecondaryJobSubOperationType
            };
        }

        /// <summary>
        /// Two columns, both flagged PrimaryKey and neither flagged NotNull, so a row is identified
        /// by the BackupScheduleFk and VmFk pair together and there is no separate id column. Code
        /// that picks one PrimaryKey column per table would get only half of this key.
        /// </summary>
        public static class ScheduleSubscriber
        {
            public static string TableName = "ScheduleSubscriber";

            public static FieldProperty BackupScheduleFk = new FieldProperty
            {
                Name       = "BackupScheduleFk",
                FullName   = $"{TableName}.BackupScheduleFk",
                PrimaryKey = true,
                FieldType  = DataType.Int
            };

            public static FieldProperty VmFk = new FieldProperty
            {
                Name       = "VmFk",
                FullName   = $"{TableName}.VmFk",
                PrimaryKey = true,
                FieldType  = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupScheduleFk,
                VmFk
            };
        }

        /// <summary>
        /// Eight columns keyed by BackupLocationPoolId; BackupPriority, IsPrimary, IsDefault and
        /// IsCMCManaged use DataType.Integer, the rest Int, and none carries a default.
        /// </summary>
        public static class BackupLocationPool
        {
            public static string TableName = "BackupLocationPool";

            public static FieldProperty BackupLocationPoolId = new FieldProperty
            {
                Name       = "BackupLocationPoolId",
                FullName   = $"{TableName}.BackupLocationPoolId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty Label = new FieldProperty
            {
                Name      = "Label",
                FullName  = $"{TableName}.Label",
                FieldType = DataType.Int
            };

            public static FieldProperty PriorityType = new FieldProperty
            {
                Name      = "PriorityType",
                FullName  = $"{TableName}.PriorityType",
                FieldType = DataType.Int
            };

            public static FieldProperty BackupPriority = new FieldProperty
            {
                Name      = "BackupPriority",
                FullName  = $"{TableName}.BackupPriority",
                FieldType = DataType.Integer
            };

            public static FieldProperty IsPrimary = new FieldProperty
            {
                Name      = "IsPrimary",
                FullName  = $"{TableName}.IsPrimary",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Unlike BackupSchedule.IsDefault this column has no DefaultValue, and unlike
            /// RetentionPolicy.IsDefault it is not flagged not-null.
            /// </summary>
            public static FieldProperty IsDefault = new FieldProperty
            {
                Name      = "IsDefault",
                FullName  = $"{TableName}.IsDefault",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// The column keeps "CMC" in capitals, unlike the Cmc prefix in
            /// VirtualMachineBackupSetting's column names; hand-written SQL has to copy the Name
            /// exactly.
            /// </summary>
            public static FieldProperty IsCMCManaged = new FieldProperty
            {
                Name      = "IsCMCManaged",
                FullName  = $"{TableName}.IsCMCManaged",
                FieldType = DataType.Integer
            };

            public static FieldProperty OffsiteServerId = new FieldProperty
            {
                Name      = "OffsiteServerId",
                FullName  = $"{TableName}.OffsiteServerId",
                FieldType = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupLocationPoolId,
                Label,
                PriorityType,
                BackupPriority,
                IsPrimary,
                IsDefault,
                IsCMCManaged,
                OffsiteServerId
            };
        }

        /// <summary>
        /// Twenty-seven columns keyed by BackupLocationId. IsImmutable is the only non-key column
        /// flagged not-null, while ControlPortV9 and RetentionPolicyId write NotNull false out
        /// explicitly.
        /// </summary>
        public static class BackupLocation
        {
            public static string TableName = "BackupLocation";

            public static FieldProperty BackupLocationId = new FieldProperty
            {
                Name       = "BackupLocationId",
                FullName   = $"{TableName}.BackupLocationId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty BackupLocationPoolFk = new FieldProperty
            {
                Name      = "BackupLocationPoolFk",
                FullName  = $"{TableName}.BackupLocationPoolFk",
                FieldType = DataType.Int
            };

            public static FieldProperty ConnectedToHostFk = new FieldProperty
            {
                Name      = "ConnectedToHostFk",
                FullName  = $"{TableName}.ConnectedToHostFk",
                FieldType = DataType.Int
            };

            public static FieldProperty SharedAsPath = new FieldProperty
            {
                Name      = "SharedAsPath",
                FullName  = $"{TableName}.SharedAsPath",
                FieldType = DataType.Int
            };

            public static FieldProperty Priority = new FieldProperty
            {
                Name      = "Priority",
                FullName  = $"{TableName}.Priority",
                FieldType = DataType.Integer
            };

            public static FieldProperty Description = new FieldProperty
            {
                Name      = "Description",
                FullName  = $"{TableName}.Description",
                FieldType = DataType.Int
            };

            public static FieldProperty LocationType = new FieldProperty
            {
                Name      = "LocationType",
                FullName  = $"{TableName}.LocationType",
                FieldType = DataType.Int
            };

            public static FieldProperty VolumeSerialNumber = new FieldProperty
            {
                Name      = "VolumeSerialNumber",
                FullName  = $"{TableName}.VolumeSerialNumber",
                FieldType = DataType.Int
            };

            public static FieldProperty VolumeName = new FieldProperty
            {
                Name      = "VolumeName",
                FullName  = $"{TableName}.VolumeName",
                FieldType = DataType.Int
            };

            public static FieldProperty DeviceId = new FieldProperty
            {
                Name      = "DeviceId",
                FullName  = $"{TableName}.DeviceId",
                FieldType = DataType.Int
            };

            /// <summary>
            /// A field called Name inside BackupLocation. Within its object initializer, Name =
            /// "Name" still sets FieldProperty.Name, because initializer members bind to the object
            /// being created; elsewhere in this class a bare Name means this static field, so
            /// reaching the column text takes Name.Name.
            /// </summary>
            public static FieldProperty Name = new FieldProperty
            {
                Name      = "Name",
                FullName  = $"{TableName}.Name",
                FieldType = DataType.Int
            };

            /// <summary>
            /// The member is FileSystem but the column is "Filesystem" with a lower-case s, so
            /// FullName is "BackupLocation.Filesystem".
            /// </summary>
            public static FieldProperty FileSystem = new FieldProperty
            {
                Name      = "Filesystem",
                FullName  = $"{TableName}.Filesystem",
                FieldType = DataType.Int
            };

            public static FieldProperty Directory = new FieldProperty
            {
                Name      = "Directory",
                FullName  = $"{TableName}.Directory",
                FieldType = DataType.Int
            };

            public static FieldProperty Size = new FieldProperty
            {
                Name      = "Size",
                FullName  = $"{TableName}.Size",
                FieldType = DataType.Integer
            };

            public static FieldProperty LastUsedDeviceId = new FieldProperty
            {
                Name      = "LastUsedDeviceId",
                FullName  = $"{TableName}.LastUsedDeviceId",
                FieldType = DataType.Int
            };

            public static FieldProperty UncPath = new FieldProperty
            {
                Name      = "UncPath",
                FullName  = $"{TableName}.UncPath",
                FieldType = DataType.Int
            };

            public static FieldProperty DefaultRepositoryDisplayName = new FieldProperty
            {
                Name      = "DefaultRepositoryDisplayName",
                FullName  = $"{TableName}.DefaultRepositoryDisplayName",
                FieldType = DataType.Int
            };

            public static FieldProperty DefaultMultipleRepositoryDisplayNames = new FieldProperty
            {
                Name      = "DefaultMultipleRepositoryDisplayNames",
                FullName  = $"{TableName}.DefaultMultipleRepositoryDisplayNames",
                FieldType = DataType.Int
            };

            public static FieldProperty ServerAddress = new FieldProperty
            {
                Name      = "ServerAddress",
                FullName  = $"{TableName}.ServerAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty ControlPortV9 = new FieldProperty
            {
                Name      = "ControlPortV9",
                FullName  = $"{TableName}.ControlPortV9",
                FieldType = DataType.Integer,
                NotNull   = false
            };

            public static FieldProperty DataPortV9 = new FieldProperty
            {
                Name      = "DataPortV9",
                FullName  = $"{TableName}.DataPortV9",
                FieldType = DataType.Integer
            };

            public static FieldProperty ReplicationDataPort = new FieldProperty
            {
                Name      = "ReplicationDataPort",
                FullName  = $"{TableName}.ReplicationDataPort",
                FieldType = DataType.Integer
            };

            public static FieldProperty SeedingThreshold = new FieldProperty
            {
                Name      = "SeedingThreshold",
                FullName  = $"{TableName}.SeedingThreshold",
                FieldType = DataType.Integer
            };

            public static FieldProperty ServerType = new FieldProperty
            {
                Name      = "ServerType",
                FullName  = $"{TableName}.ServerType",
                FieldType = DataType.Int
            };

            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Flagged not-null although it is not a key. RetentionPolicy.IsImmutable carries the
            /// same Name and flag, but the two are separate objects with separate FullNames.
            /// </summary>
            public static FieldProperty IsImmutable = new FieldProperty
            {
                Name      = "IsImmutable",
                FullName  = $"{TableName}.IsImmutable",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            public static FieldProperty RetentionPolicyId = new FieldProperty
            {
                Name      = "RetentionPolicyId",
                FullName  = $"{TableName}.RetentionPolicyId",
                FieldType = DataType.Int,
                NotNull   = false,
            };

            /// <summary>
            /// All 27 columns, but SharedAsPath and ConnectedToHostFk, declared near the top,
            /// follow CredentialFk here, with ReplicationDataPort moved after them; IsImmutable and
            /// RetentionPolicyId still close the list.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupLocationId,
                BackupLocationPoolFk,
                Priority,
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
                DefaultRepositoryDisplayName,
                DefaultMultipleRepositoryDisplayNames,
                ServerAddress,
                ControlPortV9,
                DataPortV9,
                SeedingThreshold,
                ServerType,
                CredentialFk,
                SharedAsPath,
                ConnectedToHostFk,
                ReplicationDataPort,
                IsImmutable,
                RetentionPolicyId
            };
        }

        /// <summary>
        /// Five columns keyed by CredentialId; the other four set only name and type. The member
        /// Type is a static FieldProperty, so inside this class a bare Type names that field rather
        /// than System.Type, and the same holds in License.
        /// </summary>
        public static class Credential
        {
            public static string TableName = "Credential";

            public static FieldProperty CredentialId = new FieldProperty
            {
                Name       = "CredentialId",
                FullName   = $"{TableName}.CredentialId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty Type = new FieldProperty
            {
                Name      = "Type",
                FullName  = $"{TableName}.Type",
                FieldType = DataType.Int
            };

            public static FieldProperty Username = new FieldProperty
            {
                Name      = "Username",
                FullName  = $"{TableName}.Username",
                FieldType = DataType.Int
            };

            public static FieldProperty Password = new FieldProperty
            {
                Name      = "Password",
                FullName  = $"{TableName}.Password",
                FieldType = DataType.Int
            };

            public static FieldProperty Domain = new FieldProperty
            {
                Name      = "Domain",
                FullName  = $"{TableName}.Domain",
                FieldType = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                CredentialId,
                Type,
                Username,
                Password,
                Domain
            };
        }

        /// <summary>
        /// Two columns, ProtectedDataId as key and Value, both flagged not-null, so by these flags
        /// every row carries a Value.
        /// </summary>
        public static class ProtectedData
        {
            public static string TableName = "ProtectedData";

            public static FieldProperty ProtectedDataId = new FieldProperty
            {
                Name       = "ProtectedDataId",
                FullName   = $"{TableName}.ProtectedDataId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty Value = new FieldProperty
            {
                Name      = "Value",
                FullName  = $"{TableName}.Value",
                FieldType = DataType.Int,
                NotNull   = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ProtectedDataId,
                Value
            };
        }

        /// <summary>
        /// Same shape as ProtectedData in its own table: a key named ProtectedDataExportId and a
        /// not-null Value. Both tables use the column Name "Value", so a query touching both must
        /// use FullName, "ProtectedData.Value" or "ProtectedDataExport.Value".
        /// </summary>
        public static class ProtectedDataExport
        {
            public static string TableName = "ProtectedDataExport";

            public static FieldProperty ProtectedDataExportId = new FieldProperty
            {
                Name       = "ProtectedDataExportId",
                FullName   = $"{TableName}.ProtectedDataExportId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty Value = new FieldProperty
            {
                Name      = "Value",
                FullName  = $"{TableName}.Value",
                FieldType = DataType.Int,
                NotNull   = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ProtectedDataExportId,
                Value
            };
        }

        /// <summary>
        /// Four columns keyed by MasterEncryptionKeyId. Key sets no FieldType, while LastUsed and
        /// InsertedOn use DataType.Integer.
        /// </summary>
        public static class MasterEncryptionKey
        {
            public static string TableName = "MasterEncryptionKey";

            public static FieldProperty MasterEncryptionKeyId = new FieldProperty
            {
                Name       = "MasterEncryptionKeyId",
                FullName   = $"{TableName}.MasterEncryptionKeyId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// No FieldType is assigned, so this column carries whatever FieldType a new
            /// FieldProperty starts with, and any code switching on FieldType has to handle that
            /// value. Global.Value is set up the same way.
            /// </summary>
            public static FieldProperty Key = new FieldProperty
            {
                Name      = "Key",
                FullName  = $"{TableName}.Key",
            };

            public static FieldProperty LastUsed = new FieldProperty
            {
                Name      = "LastUsed",
                FullName  = $"{TableName}.LastUsed",
                FieldType = DataType.Integer,
            };

            public static FieldProperty InsertedOn = new FieldProperty
            {
                Name      = "InsertedOn",
                FullName  = $"{TableName}.InsertedOn",
                FieldType = DataType.Integer,
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                MasterEncryptionKeyId,
                Key,
                LastUsed,
                InsertedOn
            };
        }

        /// <summary>
        /// Two columns in a key-value layout: Key is flagged primary key and not-null, so by these
        /// flags each Key value has at most one row, and Value holds its data. The member names
        /// match the column names exactly.
        /// </summary>
        public static class Global
        {
            public static string TableName = "Global";


            public static FieldProperty Key = new FieldProperty
            {
                Name       = "Key",
                FullName   = $"{TableName}.Key",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// Like MasterEncryptionKey.Key, sets no FieldType, NotNull or default, leaving each to
            /// FieldProperty's starting value.
            /// </summary>
            public static FieldProperty Value = new FieldProperty
            {
                Name      = "Value",
                FullName  = $"{TableName}.Value",
            };


            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Key,
                Value
            };
        }

        /// <summary>
        /// Nineteen columns keyed by SandboxRestoreSettingId, ten of which share the
        /// RestoreToUnconfiguredHost prefix. Two members are stored under a different column name
        /// than their own: RestoreToHostFk and the SSO certificate private-key password column.
        /// </summary>
        public static class SandboxRestoreSetting
        {
            public static string TableName = "SandboxRestoreSetting";

            public static FieldProperty SandboxRestoreSettingId = new FieldProperty
            {
                Name       = "SandboxRestoreSettingId",
                FullName   = $"{TableName}.SandboxRestoreSettingId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty BackupScheduleFk = new FieldProperty
            {
                Name      = "BackupScheduleFk",
                FullName  = $"{TableName}.BackupScheduleFk",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Member RestoreToHostFk is stored as column "RestoreToHostId", the same Name that
            /// SuccessfulSandboxRestore gives its RestoreToHostId member; only FullName tells the
            /// two apart.
            /// </summary>
            public static FieldProperty RestoreToHostFk = new FieldProperty
            {
                Name      = "RestoreToHostId",
                FullName  = $"{TableName}.RestoreToHostId",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToDatastore = new FieldProperty
            {
                Name      = "RestoreToDatastore",
                FullName  = $"{TableName}.RestoreToDatastore",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostAddress = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostAddress",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostName = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostName",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostName",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostLabel = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostLabel",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostLabel",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostAuthToken = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostAuthToken",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostAuthToken",
                FieldType = DataType.Int
            };
            public static FieldProperty RestoreToUnconfiguredHostSsoAddress = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostSsoAddress",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostSsoAddress",
                FieldType = DataType.Int
            };
            public static FieldProperty RestoreToUnconfiguredHostSsoCertificatePath = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostSsoCertificatePath",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostSsoCertificatePath",
                FieldType = DataType.Int
            };
            /// <summary>
            /// The stored column is "RestoreToUnconfiguredHostCertificatePrivateKeyPassword",
            /// without the Sso that appears in the member name and in the neighbouring
            /// SsoCertificatePath column, so SQL must take it from Name or FullName.
            /// </summary>
            public static FieldProperty RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostCertificatePrivateKeyPassword",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostCertificatePrivateKeyPassword",
                FieldType = DataType.Int
            };
            public static FieldProperty RestoreToUnconfiguredHostSsoUseDefaultCertificate = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostSsoUseDefaultCertificate",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostSsoUseDefaultCertificate",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// The column name uses the plural "Credentials", while every other table in this class
            /// spells its column "CredentialFk".
            /// </summary>
            public static FieldProperty RestoreToUnconfiguredHostCredentialsFk = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostCredentialsFk",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostCredentialsFk",
                FieldType = DataType.Int
            };
            public static FieldProperty RestoreToUnconfiguredHostPorts = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostPorts",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostPorts",
                FieldType = DataType.Int
            };


            public static FieldProperty Comments = new FieldProperty
            {
                Name      = "Comments",
                FullName  = $"{TableName}.Comments",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToLocation = new FieldProperty
            {
                Name      = "RestoreToLocation",
                FullName  = $"{TableName}.RestoreToLocation",
                FieldType = DataType.Int
            };

            public static FieldProperty SandboxRestoreType = new FieldProperty
            {
                Name      = "SandboxRestoreType",
                FullName  = $"{TableName}.SandboxRestoreType",
                FieldType = DataType.Integer
            };

            public static FieldProperty TestRestoreVersion = new FieldProperty
            {
                Name      = "TestRestoreVersion",
                FullName  = $"{TableName}.TestRestoreVersion",
                FieldType = DataType.Integer
            };

            public static FieldProperty AutoDeleteDays = new FieldProperty
            {
                Name      = "AutoDeleteDays",
                FullName  = $"{TableName}.AutoDeleteDays",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// All nineteen columns, grouped differently from the declarations: RestoreToDatastore
            /// comes after AutoDeleteDays, and the SSO, credential and port columns are at the end,
            /// with CredentialsFk placed before the certificate columns.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                SandboxRestoreSettingId,
                BackupScheduleFk,
                RestoreToHostFk,
                RestoreToUnconfiguredHostAddress,
                RestoreToUnconfiguredHostName,
                RestoreToUnconfiguredHostLabel,
                RestoreToUnconfiguredHostAuthToken,
                Comments,
                RestoreToLocation,

                SandboxRestoreType,
                TestRestoreVersion,

                AutoDeleteDays,
                RestoreToDatastore,

                RestoreToUnconfiguredHostSsoAddress,
                RestoreToUnconfiguredHostCredentialsFk,
                RestoreToUnconfiguredHostSsoCertificatePath,
                RestoreToUnconfiguredHostSsoCertificatePrivateKeyPassword,
                RestoreToUnconfiguredHostSsoUseDefaultCertificate,
                RestoreToUnconfiguredHostPorts

            };
        }

        /// <summary>
        /// Eight columns keyed by SuccessfulSandboxRestoreId, with NotNull unset on every other
        /// column. RestoreToHostId, RestoreToUnconfiguredHostAddress and
        /// RestoreToUnconfiguredHostAuthToken repeat SandboxRestoreSetting column names in a
        /// separate table, so only FullName distinguishes them.
        /// </summary>
        public static class SuccessfulSandboxRestore
        {
            public static string TableName = "SuccessfulSandboxRestore";

            public static FieldProperty SuccessfulSandboxRestoreId = new FieldProperty
            {
                Name       = "SuccessfulSandboxRestoreId",
                FullName   = $"{TableName}.SuccessfulSandboxRestoreId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty SandboxRestoreTime = new FieldProperty
            {
                Name      = "SandboxRestoreTime",
                FullName  = $"{TableName}.SandboxRestoreTime",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoredVirtualMachineName = new FieldProperty
            {
                Name      = "RestoredVirtualMachineName",
                FullName  = $"{TableName}.RestoredVirtualMachineName",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoredVirtualMachineSystemId = new FieldProperty
            {
                Name      = "RestoredVirtualMachineSystemId",
                FullName  = $"{TableName}.RestoredVirtualMachineSystemId",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToHostId = new FieldProperty
            {
                Name      = "RestoreToHostId",
                FullName  = $"{TableName}.RestoreToHostId",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostAddress = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostAddress",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty RestoreToUnconfiguredHostAuthToken = new FieldProperty
            {
                Name      = "RestoreToUnconfiguredHostAuthToken",
                FullName  = $"{TableName}.RestoreToUnconfiguredHostAuthToken",
                FieldType = DataType.Int
            };

            public static FieldProperty DeleteAt = new FieldProperty
            {
                Name      = "DeleteAt",
                FullName  = $"{TableName}.DeleteAt",
                FieldType = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                SuccessfulSandboxRestoreId,
                SandboxRestoreTime,
                RestoredVirtualMachineName,
                RestoredVirtualMachineSystemId,
                RestoreToHostId,
                RestoreToUnconfiguredHostAddress,
                RestoreToUnconfiguredHostAuthToken,
                DeleteAt
            };
        }

        /// <summary>
        /// Sixteen columns keyed by NotificationSettingId; every column except the key and
        /// NotificationType uses DataType.Integer. Times are split into hour and minute columns in
        /// two pairs: SendAsDailyDigestHour with SendAsDailyDigestMinute, and
        /// StatusEmailTriggerHour with StatusEmailTriggerMinute.
        /// </summary>
        public static class NotificationSetting
        {
            public static string TableName = "NotificationSetting";

            public static FieldProperty NotificationSettingId = new FieldProperty
            {
                Name       = "NotificationSettingId",
                FullName   = $"{TableName}.NotificationSettingId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true,
            };

            public static FieldProperty NotificationType = new FieldProperty
            {
                Name      = "NotificationType",
                FullName  = $"{TableName}.NotificationType",
                FieldType = DataType.Int
            };

            public static FieldProperty NotifySuccess = new FieldProperty
            {
                Name      = "NotifySuccess",
                FullName  = $"{TableName}.NotifySuccess",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyWarnings = new FieldProperty
            {
                Name      = "NotifyWarnings",
                FullName  = $"{TableName}.NotifyWarnings",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyFailure = new FieldProperty
            {
                Name      = "NotifyFailure",
                FullName  = $"{TableName}.NotifyFailure",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyRestoreSuccess = new FieldProperty
            {
                Name      = "NotifyRestoreSuccess",
                FullName  = $"{TableName}.NotifyRestoreSuccess",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyRestoreWarnings = new FieldProperty
            {
                Name      = "NotifyRestoreWarnings",
                FullName  = $"{TableName}.NotifyRestoreWarnings",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyRestoreFailure = new FieldProperty
            {
                Name      = "NotifyRestoreFailure",
                FullName  = $"{TableName}.NotifyRestoreFailure",
                FieldType = DataType.Integer
            };

            public static FieldProperty NotifyErrorMessage = new FieldProperty
            {
                Name      = "NotifyErrorMessage",
                FullName  = $"{TableName}.NotifyErrorMessage",
                FieldType = DataType.Integer
            };

            public static FieldProperty SendAsDailyDigest = new FieldProperty
            {
                Name      = "SendAsDailyDigest",
                FullName  = $"{TableName}.SendAsDailyDigest",
                FieldType = DataType.Integer
            };

            public static FieldProperty SendAsDailyDigestHour = new FieldProperty
            {
                Name      = "SendAsDailyDigestHour",
                FullName  = $"{TableName}.SendAsDailyDigestHour",
                FieldType = DataType.Integer
            };

            public static FieldProperty SendAsDailyDigestMinute = new FieldProperty
            {
                Name      = "SendAsDailyDigestMinute",
                FullName  = $"{TableName}.SendAsDailyDigestMinute",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowFromMsp = new FieldProperty
            {
                Name      = "AllowFromMsp",
                FullName  = $"{TableName}.AllowFromMsp",
                FieldType = DataType.Integer
            };

            public static FieldProperty SendStatusEmail = new FieldProperty
            {
                Name      = "SendStatusEmail",
                FullName  = $"{TableName}.SendStatusEmail",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// The two status-email trigger columns are the only ones in this table that write
            /// NotNull false out explicitly.
            /// </summary>
            public static FieldProperty StatusEmailTriggerHour = new FieldProperty
            {
                Name      = "StatusEmailTriggerHour",
                FullName  = $"{TableName}.StatusEmailTriggerHour",
                FieldType = DataType.Integer,
                NotNull   = false
            };

            public static FieldProperty StatusEmailTriggerMinute = new FieldProperty
            {
                Name      = "StatusEmailTriggerMinute",
                FullName  = $"{TableName}.StatusEmailTriggerMinute",
                FieldType = DataType.Integer,
                NotNull   = false
            };

            /// <summary>
            /// Lists all sixteen columns in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                NotificationSettingId,
                NotificationType,
                NotifySuccess,
                NotifyWarnings,
                NotifyFailure,
                NotifyRestoreSuccess,
                NotifyRestoreWarnings,
                NotifyRestoreFailure,
                NotifyErrorMessage,
                SendAsDailyDigest,
                SendAsDailyDigestHour,
                SendAsDailyDigestMinute,
                AllowFromMsp,
                SendStatusEmail,
                StatusEmailTriggerHour,
                StatusEmailTriggerMinute
            };
        }

        /// <summary>
        /// Three columns keyed by OffsiteCopySettingId; the two non-key columns spell their column
        /// name twice, once in Name and once inside FullName.
        /// </summary>
        public static class OffsiteCopySetting
        {
            public static string TableName = "OffsiteCopySetting";

            public static FieldProperty OffsiteCopySettingId = new FieldProperty()
            {
                Name       = "OffsiteCopySettingId",
                FullName   = $"{TableName}.OffsiteCopySettingId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// The braces interpolate a string literal, so FullName is the plain text
            /// "OffsiteCopySetting.MultipleLocationsEnabled"; nothing ties it to Name, and renaming
            /// the column means changing both literals, as in MaximumLocationsAllowed below.
            /// </summary>
            public static FieldProperty MultipleLocationsEnabled = new FieldProperty()
            {
                Name      = "MultipleLocationsEnabled",
                FullName  = $"{TableName}.{"MultipleLocationsEnabled"}",
                FieldType = DataType.Integer
            };

            public static FieldProperty MaximumLocationsAllowed = new FieldProperty()
            {
                Name      = "MaximumLocationsAllowed",
                FullName  = $"{TableName}.{"MaximumLocationsAllowed"}",
                FieldType = DataType.Integer
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                OffsiteCopySettingId,
                MultipleLocationsEnabled,
                MaximumLocationsAllowed
            };
        }

        /// <summary>
        /// Eleven columns keyed by NotificationServerId; SmtpPort and SmtpEnableSsl use
        /// DataType.Integer. Its HostAddress shares a Name with Host.HostAddress but, unlike that
        /// one, sets no CaseSensitivity.
        /// </summary>
        public static class NotificationServer
        {
            public static string TableName = "NotificationServer";

            public static FieldProperty NotificationServerId = new FieldProperty
            {
                Name       = "NotificationServerId",
                FullName   = $"{TableName}.NotificationServerId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            public static FieldProperty NotificationServerType = new FieldProperty
            {
                Name      = "NotificationServerType",
                FullName  = $"{TableName}.NotificationServerType",
                FieldType = DataType.Int
            };

            public static FieldProperty Description = new FieldProperty
            {
                Name      = "Description",
                FullName  = $"{TableName}.Description",
                FieldType = DataType.Int
            };

            public static FieldProperty SmtpServer = new FieldProperty
            {
                Name      = "SmtpServer",
                FullName  = $"{TableName}.SmtpServer",
                FieldType = DataType.Int
            };

            public static FieldProperty SmtpPort = new FieldProperty
            {
                Name      = "SmtpPort",
                FullName  = $"{TableName}.SmtpPort",
                FieldType = DataType.Integer
            };

            public static FieldProperty SmtpFrom = new FieldProperty
            {
                Name      = "SmtpFrom",
                FullName  = $"{TableName}.SmtpFrom",
                FieldType = DataType.Int
            };

            public static FieldProperty SmtpRecipients = new FieldProperty
            {
                Name      = "SmtpRecipients",
                FullName  = $"{TableName}.SmtpRecipients",
                FieldType = DataType.Int
            };

            public static FieldProperty SmtpEnableSsl = new FieldProperty
            {
                Name      = "SmtpEnableSsl",
                FullName  = $"{TableName}.SmtpEnableSsl",
                FieldType = DataType.Integer
            };

            public static FieldProperty HostAddress = new FieldProperty
            {
                Name      = "HostAddress",
                FullName  = $"{TableName}.HostAddress",
                FieldType = DataType.Int
            };

            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            public static FieldProperty NotificationSettingFk = new FieldProperty
            {
                Name      = "NotificationSettingFk",
                FullName  = $"{TableName}.NotificationSettingFk",
                FieldType = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                NotificationServerId,
                NotificationServerType,
                Description,
                SmtpServer,
                SmtpPort,
                SmtpFrom,
                SmtpRecipients,
                SmtpEnableSsl,
                HostAddress,
                CredentialFk,
                NotificationSettingFk
            };
        }

        /// <summary>
        /// The class is ResetFlag but the table is "ResetFeature", so FullName values read
        /// "ResetFeature.ClusterId" and so on. ClusterId, VirtualMachineSystemId and
        /// BackupLocationId are all flagged PrimaryKey, forming a three-part key with no single id
        /// column.
        /// </summary>
        public static class ResetFlag
        {
            public static string TableName = "ResetFeature";

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name       = "ClusterId",
                FullName   = $"{TableName}.ClusterId",
                FieldType  = DataType.Int,
                NotNull    = true,
                PrimaryKey = true
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name       = "VirtualMachineSystemId",
                FullName   = $"{TableName}.VirtualMachineSystemId",
                FieldType  = DataType.Int,
                NotNull    = true,
                PrimaryKey = true
            };

            /// <summary>
            /// Part of the three-part key, yet unlike ClusterId and VirtualMachineSystemId it does
            /// not set NotNull.
            /// </summary>
            public static FieldProperty BackupLocationId = new FieldProperty
            {
                Name       = "BackupLocationId",
                FullName   = $"{TableName}.BackupLocationId",
                FieldType  = DataType.Int,
                PrimaryKey = true
            };

            public static FieldProperty BackupTaken = new FieldProperty
            {
                Name      = "BackupTaken",
                FullName  = $"{TableName}.BackupTaken",
                FieldType = DataType.Integer
            };

            public static FieldProperty ResetRequiredReason = new FieldProperty
            {
                Name      = "ResetRequiredReason",
                FullName  = $"{TableName}.ResetRequiredReason",
                FieldType = DataType.Integer
            };

            public static FieldProperty ResetPermissionGranted = new FieldProperty
            {
                Name      = "ResetPermissionGranted",
                FullName  = $"{TableName}.ResetPermissionGranted",
                FieldType = DataType.Integer
            };

            public static FieldProperty ForceReset = new FieldProperty
            {
                Name      = "ForceReset",
                FullName  = $"{TableName}.ForceReset",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// The column name ends in capital "ID", unlike the Id suffix used elsewhere, and
            /// NotNull false is written out explicitly.
            /// </summary>
            public static FieldProperty RealmID = new FieldProperty
            {
                Name      = "RealmID",
                FullName  = $"{TableName}.RealmID",
                FieldType = DataType.Int,
                NotNull   = false
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ClusterId,
                VirtualMachineSystemId,
                BackupLocationId,
                BackupTaken,
                ResetRequiredReason,
                ResetPermissionGranted,
                ForceReset,
                RealmID
            };
        }

        /// <summary>
        /// Keyed by LicenseId and declaring more columns than any other class here. As in
        /// Credential, the member Type hides System.Type inside this class; here Type uses
        /// DataType.Integer, while Credential.Type uses DataType.Int.
        /// </summary>
        public static class License
        {
            public static string TableName = "License";

            public static FieldProperty LicenseId = new FieldProperty
            {
                Name       = "LicenseId",
                FullName   = $"{TableName}.LicenseId",
                FieldType  = DataType.Int,
                NotNull    = true,
                PrimaryKey = true
            };

            public static FieldProperty Edition = new FieldProperty
            {
                Name      = "Edition",
                FullName  = $"{TableName}.Edition",
                FieldType = DataType.Integer
            };

            public static FieldProperty Type = new FieldProperty
            {
                Name      = "Type",
                FullName  = $"{TableName}.Type",
                FieldType = DataType.Integer
            };

            public static FieldProperty LicenseKey = new FieldProperty
            {
                Name      = "LicenseKey",
                FullName  = $"{TableName}.LicenseKey",
                FieldType = DataType.Int
            };

            public static FieldProperty SignedLicenseKey = new FieldProperty
            {
                Name      = "SignedLicenseKey",
                FullName  = $"{TableName}.SignedLicenseKey",
                FieldType = DataType.Int
            };

            /// <summary>
            /// Column names have to be copied exactly: SponserText and SponserUrl are spelled
            /// "Sponser", while SponsorLogo and ResolvedSponsorLogoPath use "Sponsor".
            /// </summary>
            public static FieldProperty SponserText = new FieldProperty
            {
                Name      = "SponserText",
                FullName  = $"{TableName}.SponserText",
                FieldType = DataType.Int
            };

            public static FieldProperty SponserUrl = new FieldProperty
            {
                Name      = "SponserUrl",
                FullName  = $"{TableName}.SponserUrl",
                FieldType = DataType.Int
            };

            public static FieldProperty SponsorLogo = new FieldProperty
            {
                Name      = "SponsorLogo",
                FullName  = $"{TableName}.SponsorLogo",
                FieldType = DataType.Int
            };

            public static FieldProperty ValidTill = new FieldProperty
            {
                Name      = "ValidTill",
                FullName  = $"{TableName}.ValidTill",
                FieldType = DataType.Int
            };

            public static FieldProperty ExpiryDate = new FieldProperty
            {
                Name      = "ExpiryDate",
                FullName  = $"{TableName}.ExpiryDate",
                FieldType = DataType.Int
            };

            public static FieldProperty ResolvedSponsorLogoPath = new FieldProperty
            {
                Name      = "ResolvedSponsorLogoPath",
                FullName  = $"{TableName}.ResolvedSponsorLogoPath",
                FieldType = DataType.Int
            };

            public static FieldProperty TechnicalContact = new FieldProperty
            {
                Name      = "TechnicalContact",
                FullName  = $"{TableName}.TechnicalContact",
                FieldType = DataType.Int
            };

            public static FieldProperty DefaultLicense = new FieldProperty
            {
                Name      = "DefaultLicense",
                FullName  = $"{TableName}.DefaultLicense",
                FieldType = DataType.Integer
            };

            public static FieldProperty ActivationsAllowed = new FieldProperty
            {
                Name      = "ActivationsAllowed",
                FullName  = $"{TableName}.ActivationsAllowed",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowedHyperVGuests = new FieldProperty
            {
                Name      = "AllowedHyperVGuests",
                FullName  = $"{TableName}.AllowedHyperVGuests",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowedBackInTimeRestore = new FieldProperty
            {
                Name      = "AllowedBackInTimeRestore",
                FullName  = $"{TableName}.AllowedBackInTimeRestore",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowRestoreAs = new FieldProperty
            {
                Name      = "AllowRestoreAs",
                FullName  = $"{TableName}.AllowRestoreAs",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowRestoreImport = new FieldProperty
            {
                Name      = "AllowRestoreImport",
                FullName  = $"{TableName}.AllowRestoreImport",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowFileLevelRestore = new FieldProperty
            {
                Name      = "AllowFileLevelRestore",
                FullName  = $"{TableName}.AllowFileLevelRestore",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowClusterSupport = new FieldProperty
            {
                Name      = "AllowClusterSupport",
                FullName  = $"{TableName}.AllowClusterSupport",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowEncryption = new FieldProperty
            {
                Name      = "AllowEncryption",
                FullName  = $"{TableName}.AllowEncryption",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowExchangeRestore = new FieldProperty
            {
                Name      = "AllowExchangeRestore",
                FullName  = $"{TableName}.AllowExchangeRestore",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowOffsiteCopies = new FieldProperty
            {
                Name      = "AllowOffsiteCopies",
                FullName  = $"{TableName}.AllowOffsiteCopies",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowCentralManagementConsole = new FieldProperty
            {
                Name      = "AllowCentralManagementConsole",
                FullName  = $"{TableName}.AllowCentralManagementConsole",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowCloudManagementConsole = new FieldProperty
            {
                Name      = "AllowCloudManagementConsole",
                FullName  = $"{TableName}.AllowCloudManagementConsole",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowCloudBackup = new FieldProperty
            {
                Name      = "AllowCloudBackup",
                FullName  = $"{TableName}.AllowCloudBackup",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowDeduplication = new FieldProperty
            {
                Name      = "AllowDeduplication",
                FullName  = $"{TableName}.AllowDeduplication",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowInstantBoot = new FieldProperty
            {
                Name      = "AllowInstantBoot",
                FullName  = $"{TableName}.AllowInstantBoot",
                FieldType = DataType.Integer
            };

            public static FieldProperty Version = new FieldProperty
            {
                Name      = "Version",
                FullName  = $"{TableName}.Version",
                FieldType = DataType.Int
            };

            public static FieldProperty Deleted = new FieldProperty
            {
                Name      = "Deleted",
                FullName  = $"{TableName}.Deleted",
                FieldType = DataType.Integer
            };

            public static FieldProperty Deactivated = new FieldProperty
            {
                Name      = "Deactivated",
                FullName  = $"{TableName}.Deactivated",
                FieldType = DataType.Integer
            };

            public static FieldProperty DeactivationDate = new FieldProperty
            {
                Name      = "DeactivationDate",
                FullName  = $"{TableName}.DeactivationDate",
                FieldType = DataType.Int
            };

            public static FieldProperty Spla = new FieldProperty
            {
                Name      = "Spla",
                FullName  = $"{TableName}.Spla",
                FieldType = DataType.Integer
            };

            public static FieldProperty Spla2 = new FieldProperty
            {
                Name      = "Spla2",
                FullName  = $"{TableName}.Spla2",
                FieldType = DataType.Integer
            };

            public static FieldProperty OfflineMode = new FieldProperty
            {
                Name      = "OfflineMode",
                FullName  = $"{TableName}.OfflineMode",
                FieldType = DataType.Integer
            };

            public static FieldProperty CustomField1 = new FieldProperty
            {
                Name      = "CustomField1",
                FullName  = $"{TableName}.CustomField1",
                FieldType = DataType.Int
            };

            public static FieldProperty AllowCdp = new FieldProperty
            {
                Name      = "AllowCdp",
                FullName  = $"{TableName}.AllowCdp",
                FieldType = DataType.Integer
            };

            public static FieldProperty AllowGfs = new FieldProperty
            {
                Name      = "AllowGfs",
                FullName  = $"{TableName}.AllowGfs",
                FieldType = DataType.Integer
            };

            public static FieldProperty SmaExpiryDate = new FieldProperty
            {
                Name      = "SmaExpiryDate",
                FullName  = $"{TableName}.SmaExpiryDate",
                FieldType = DataType.Int
            };

            public static FieldProperty RefreshKeyExpiryDate = new FieldProperty
            {
                Name      = "RefreshKeyExpiryDate",
                FullName  = $"{TableName}.RefreshKeyExpiryDate",
                FieldType = DataType.Int
            };

            public static FieldProperty ResetLicenseUsageAllowedAfter = new FieldProperty
            {
                Name      = "ResetLicenseUsageAllowedAfter",
                FullName  = $"{TableName}.ResetLicenseUsageAllowedAfter",
                FieldType = DataType.Int
            };

            public static FieldProperty SubscriptionStartDate = new FieldProperty
            {
                Name      = "SubscriptionStartDate",
                FullName  = $"{TableName}.SubscriptionStartDate",
                FieldType = DataType.Int
            };

            public static FieldProperty SubscriptionAssignedVms = new FieldProperty
            {
                Name      = "SubscriptionAssignedVms",
                FullName  = $"{TableName}.SubscriptionAssignedVms",
                FieldType = DataType.Int
            };

            public static FieldProperty SmaActive = new FieldProperty
            {
                Name      = "SmaActive",
                FullName  = $"{TableName}.SmaActive",
                FieldType = DataType.Integer
            };

            public static FieldProperty SmaRenewalLink = new FieldProperty
            {
                Name      = "SmaRenewalLink",
                FullName  = $"{TableName}.SmaRenewalLink",
                FieldType = DataType.Int
            };

            public static FieldProperty SubscriptionLimit = new FieldProperty
            {
                Name      = "SubscriptionLimit",
                FullName  = $"{TableName}.SubscriptionLimit",
                FieldType = DataType.Integer
            };

            public static FieldProperty AutoRenewOn = new FieldProperty
            {
                Name      = "AutoRenewOn",
                FullName  = $"{TableName}.AutoRenewOn",
                FieldType = DataType.Integer
            };

            public static FieldProperty ShowModal = new FieldProperty
            {
                Name      = "ShowModal",
                FullName  = $"{TableName}.ShowModal",
                FieldType = DataType.Integer
            };

            public static FieldProperty SubscriptionStatus = new FieldProperty
            {
                Name      = "SubscriptionStatus",
                FullName  = $"{TableName}.SubscriptionStatus",
                FieldType = DataType.Int
            };

            public static FieldProperty SubscriptionType = new FieldProperty
            {
                Name      = "SubscriptionType",
                FullName  = $"{TableName}.SubscriptionType",
                FieldType = DataType.Int
            };

            public static FieldProperty ExpiringSubscriptionNotificationSent = new FieldProperty
            {
                Name      = "ExpiringSubscriptionNotificationSent",
                FullName  = $"{TableName}.ExpiringSubscriptionNotificationSent",
                FieldType = DataType.Integer
            };

            public static FieldProperty CanAutoRenew = new FieldProperty
            {
                Name      = "CanAutoRenew",
                FullName  = $"{TableName}.CanAutoRenew",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Lists columns in its own grouping rather than declaration order:
            /// ResolvedSponsorLogoPath follows ExpiryDate, and TechnicalContact, DefaultLicense,
            /// ShowModal, the subscription type and status, and Deleted come near the end, with
            /// CanAutoRenew last. The blank lines only separate groups visually and add no entries.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                LicenseId,
                Edition,
                Type,
                LicenseKey,
                SignedLicenseKey,
                SponserText,
                SponserUrl,
                SponsorLogo,
                ValidTill,
                ExpiryDate,

                ResolvedSponsorLogoPath,

                ActivationsAllowed,
                AllowedHyperVGuests,
                AllowedBackInTimeRestore,
                AllowRestoreAs,
                AllowRestoreImport,
                AllowFileLevelRestore,
                AllowClusterSupport,
                AllowEncryption,
                AllowExchangeRestore,
                AllowOffsiteCopies,
                AllowCentralManagementConsole,
                AllowCloudManagementConsole,
                AllowCloudBackup,
                AllowDeduplication,
                AllowInstantBoot,
                Version,
                Deactivated,
                DeactivationDate,
                Spla,
                Spla2,
                OfflineMode,

                CustomField1,

                AllowCdp,
                AllowGfs,
                SmaActive,
                SmaExpiryDate,
                SmaRenewalLink,
                RefreshKeyExpiryDate,

                SubscriptionStartDate,
                SubscriptionAssignedVms,
                SubscriptionLimit,

                ExpiringSubscriptionNotificationSent,

                TechnicalContact,

                DefaultLicense,
                ShowModal,

                SubscriptionType,
                SubscriptionStatus,

                Deleted,
                CanAutoRenew
            };
        }

        /// <summary>
        /// Nine columns keyed by BackupAgentId; Address is the only one here with
        /// ComparisonMode.OrdinalIgnoreCase, as on Host's address columns, and ConnectionStatus and
        /// Node use DataType.Integer.
        /// </summary>
        public static class BackupAgent
        {
            public static string TableName = "BackupAgent";

            public static FieldProperty BackupAgentId = new FieldProperty
            {
                Name       = "BackupAgentId",
                FullName   = $"{TableName}.BackupAgentId",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true
            };

            /// <summary>
            /// As on Host, the ignore-case flag is data for other code: a lookup honouring it
            /// treats "agent01.local" and "AGENT01.Local" as the same address, while Port and the
            /// other columns get no such handling.
            /// </summary>
            public static FieldProperty Address = new FieldProperty
            {
                Name            = "Address",
                FullName        = $"{TableName}.Address",
                FieldType       = DataType.Int,
                CaseSensitivity = ComparisonMode.OrdinalIgnoreCase
            };

            public static FieldProperty Port = new FieldProperty
            {
                Name      = "Port",
                FullName  = $"{TableName}.Port",
                FieldType = DataType.Int
            };

            public static FieldProperty AuthenticationToken = new FieldProperty
            {
                Name      = "AuthenticationToken",
                FullName  = $"{TableName}.AuthenticationToken",
                FieldType = DataType.Int
            };

            public static FieldProperty CredentialFk = new FieldProperty
            {
                Name      = "CredentialFk",
                FullName  = $"{TableName}.CredentialFk",
                FieldType = DataType.Int
            };

            public static FieldProperty RunsOnHostFk = new FieldProperty
            {
                Name      = "RunsOnHostFk",
                FullName  = $"{TableName}.RunsOnHostFk",
                FieldType = DataType.Int
            };

            public static FieldProperty HostOsType = new FieldProperty
            {
                Name      = "HostOsType",
                FullName  = $"{TableName}.HostOsType",
                FieldType = DataType.Int
            };

            public static FieldProperty ConnectionStatus = new FieldProperty
            {
                Name      = "ConnectionStatus",
                FullName  = $"{TableName}.ConnectionStatus",
                FieldType = DataType.Integer
            };

            public static FieldProperty Node = new FieldProperty
            {
                Name      = "Node",
                FullName  = $"{TableName}.Node",
                FieldType = DataType.Integer
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupAgentId,
                Address,
                Port,
                AuthenticationToken,
                CredentialFk,
                RunsOnHostFk,
                HostOsType,
                ConnectionStatus,
                Node
            };
        }

        /// <summary>
        /// Eleven columns keyed by a column named just "Id". It flags more columns not-null than
        /// any other class here: eight in all, every one except GfsArchiveWeekly, GfsArchiveMonthly
        /// and BackupLocationIdFk.
        /// </summary>
        public static class RetentionPolicy
        {
            public static string TableName = "RetentionPolicy";

            /// <summary>
            /// The bare Name "Id" is also MaintenanceRoutine's key column; FullName,
            /// "RetentionPolicy.Id" or "MaintenanceRoutine.Id", is what separates them when both
            /// tables appear in one query.
            /// </summary>
            public static FieldProperty Id = new FieldProperty
            {
                Name       = "Id",
                FullName   = $"{TableName}.Id",
                FieldType  = DataType.Int,
                NotNull    = true,
                PrimaryKey = true
            };

            public static FieldProperty IsPrimary = new FieldProperty
            {
                Name      = "IsPrimary",
                FullName  = $"{TableName}.IsPrimary",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            public static FieldProperty RetentionDays = new FieldProperty
            {
                Name      = "RetentionDays",
                FullName  = $"{TableName}.RetentionDays",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            public static FieldProperty GfsArchivalPolicy = new FieldProperty
            {
                Name      = "GfsArchivalPolicy",
                FullName  = $"{TableName}.GfsArchivalPolicy",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            /// <summary>
            /// The weekly and monthly counts default to 12 but are not flagged not-null, while the
            /// yearly count below is both not-null and defaulted to 2.
            /// </summary>
            public static FieldProperty GfsArchiveWeekly = new FieldProperty()
            {
                Name         = "GfsArchiveWeekly",
                FullName     = $"{TableName}.GfsArchiveWeekly",
                FieldType    = DataType.Integer,
                DefaultValue = 12
            };

            public static FieldProperty GfsArchiveMonthly = new FieldProperty()
            {
                Name         = "GfsArchiveMonthly",
                FullName     = $"{TableName}.GfsArchiveMonthly",
                FieldType    = DataType.Integer,
                DefaultValue = 12
            };

            public static FieldProperty GfsArchiveYearly = new FieldProperty()
            {
                Name         = "GfsArchiveYearly",
                FullName     = $"{TableName}.GfsArchiveYearly",
                FieldType    = DataType.Integer,
                NotNull      = true,
                DefaultValue = 2
            };

            public static FieldProperty CanDelete = new FieldProperty
            {
                Name      = "CanDelete",
                FullName  = $"{TableName}.CanDelete",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            public static FieldProperty IsDefault = new FieldProperty
            {
                Name      = "IsDefault",
                FullName  = $"{TableName}.IsDefault",
                FieldType = DataType.Integer,
                NotNull   = true
            };

            public static FieldProperty IsImmutable = new FieldProperty
            {
                Name      = "IsImmutable",
                FullName  = $"{TableName}.IsImmutable",
                FieldType = DataType.Integer,
                NotNull   = true,
            };

            /// <summary>
            /// NotNull false is written out explicitly, making this and the weekly and monthly
            /// counts the only columns in the table not flagged not-null.
            /// </summary>
            public static FieldProperty BackupLocationIdFk = new FieldProperty
            {
                Name      = "BackupLocationIdFk",
                FullName  = $"{TableName}.BackupLocationIdFk",
                FieldType = DataType.Int,
                NotNull   = false,
            };

            /// <summary>
            /// Lists all eleven columns in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                IsPrimary,
                RetentionDays,
                GfsArchivalPolicy,
                GfsArchiveWeekly,
                GfsArchiveMonthly,
                GfsArchiveYearly,
                CanDelete,
                IsDefault,
                IsImmutable,
                BackupLocationIdFk
            };
        }

        /// <summary>
        /// Eight columns keyed by Id. Every column states PrimaryKey and NotNull explicitly, and
        /// FullName is built with nameof rather than a repeated literal; MaxDuration and Settings
        /// are the only ones these flags allow to be null.
        /// </summary>
        public static class MaintenanceRoutine
        {
            public static string TableName = "MaintenanceRoutine";

            /// <summary>
            /// nameof(Id) yields the member name "Id", so FullName is "MaintenanceRoutine.Id".
            /// FullName thus follows the C# member while Name follows its string literal; they
            /// agree only while the two spellings match, and renaming a member in this class
            /// changes its FullName but not its Name.
            /// </summary>
            public static FieldProperty Id = new FieldProperty
            {
                Name       = "Id",
                FullName   = $"{TableName}.{nameof(Id)}",
                PrimaryKey = true,
                FieldType  = DataType.Int,
                NotNull    = true,
            };

            public static FieldProperty JobOperationType = new FieldProperty
            {
                Name       = "JobOperationType",
                FullName   = $"{TableName}.{nameof(JobOperationType)}",
                PrimaryKey = false,
                FieldType  = DataType.Integer,
                NotNull    = true,
            };

            public static FieldProperty Start = new FieldProperty
            {
                Name       = "Start",
                FullName   = $"{TableName}.{nameof(Start)}",
                PrimaryKey = false,
                FieldType  = DataType.Int,
                NotNull    = true,
            };

            /// <summary>
            /// One of the two columns here flagged nullable, the other being Settings; every other
            /// non-key column is marked not-null.
            /// </summary>
            public static FieldProperty MaxDuration = new FieldProperty
            {
                Name       = "MaxDuration",
                FullName   = $"{TableName}.{nameof(MaxDuration)}",
                PrimaryKey = false,
                FieldType  = DataType.Integer,
                NotNull    = false,
            };

            public static FieldProperty ScheduleType = new FieldProperty
            {
                Name       = "ScheduleType",
                FullName   = $"{TableName}.{nameof(ScheduleType)}",
                PrimaryKey = false,
                FieldType  = DataType.Int,
                NotNull    = true,
            };

            public static FieldProperty ScheduleDays = new FieldProperty
            {
                Name       = "ScheduleDays",
                FullName   = $"{TableName}.{nameof(ScheduleDays)}",
                PrimaryKey = false,
                FieldType  = DataType.Int,
                NotNull    = true,
            };

            public static FieldProperty Active = new FieldProperty
            {
                Name       = "Active",
                FullName   = $"{TableName}.{nameof(Active)}",
                PrimaryKey = false,
                FieldType  = DataType.Integer,
                NotNull    = true,
            };

            public static FieldProperty Settings = new FieldProperty
            {
                Name       = "Settings",
                FullName   = $"{TableName}.{nameof(Settings)}",
                PrimaryKey = false,
                FieldType  = DataType.Int,
                NotNull    = false,
            };

            /// <summary>
            /// Lists all eight columns in declaration order; the trailing comma after Settings is
            /// allowed in a C# collection initializer and adds no entry.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                JobOperationType,
                Start,
                MaxDuration,
                ScheduleType,
                ScheduleDays,
                Active,
                Settings,
            };
        }
    }
}
