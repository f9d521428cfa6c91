/*
 * Creates the key-vault database schema and opens contexts on it. The constructor checks its
 * arguments and passes the KeyVaultSchema type to DataDefinitionBuilder.SetupSchema. Schema setup
 * therefore runs every time a provider is built, before any context exists. KeyVaultSchema
 * describes five tables. Each is a nested class with a TableName constant, one FieldProperty per
 * column and a Fields list of those columns.
 */
using Lannoto.Common.Database.Contract.Interface;
using Lannoto.Common.Database.SqliteManagement.Helpers;
using Lannoto.Contracts.Data.Database;
using Lannoto.EndPointBackup.Providers.Manager.KeyVault.Interfaces;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Providers.Manager.KeyVault
{
    public class KeyVaultProvider : IKeyVaultProvider
    {
        private readonly IDatabase database;
        private readonly ConnectionStringDetails connectionStringDetails;

        public KeyVaultProvider(IDatabase database, ConnectionStringDetails connectionStringDetails)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
            this.connectionStringDetails = connectionStringDetails ?? throw new ArgumentNullException(nameof(connectionStringDetails));
            // Runs after both null checks, so SetupSchema only ever receives non-null arguments.
            DataDefinitionBuilder.SetupSchema(database, connectionStringDetails, typeof(KeyVaultSchema));
        }

        /// <summary>
        /// Each read builds a new KeyVaultContext, which opens its own connection in its
        /// constructor. The provider keeps no reference to it, so the caller owns the returned
        /// object, which is IDisposable.
        /// </summary>
        public IBaseContext<IKeyVaultUow> DbContext
        {
            get
            {
                return new KeyVaultContext(database, connectionStringDetails);
            }
        }
    }

    /// <summary>
    /// Static fields initialize in declaration order. Each Fields list must stay after the fields
    /// it references, or it would capture nulls. That is why it comes last in every table class.
    /// </summary>
    internal class KeyVaultSchema
    {
        public static class General
        {
            public const string TableName = "General";
            /// <summary>
            /// The column is named Key while the field is Id. FullName joins table and column with
            /// a dot, giving General.Key.
            /// </summary>
            public static FieldProperty Id = new FieldProperty()
            {
                Name = "Key",
                FullName = string.Concat(TableName, ".Key"),
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty Data = new FieldProperty()
            {
                Name = "Data",
                FullName = string.Concat(TableName, ".Data"),
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = false
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                Id,
                Data
            };
        }

        /// <summary>
        /// No column here sets PrimaryKey, so both keep whatever default FieldProperty gives them.
        /// </summary>
        public static class EndpointRealms
        {
            public const string TableName = "EndpointRealms";

            public static FieldProperty EndPointId = new FieldProperty
            {
                Name = "EndPointId",
                FullName = TableName + ".EndPointId",
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty RealmId = new FieldProperty
            {
                Name = "RealmId",
                FullName = TableName + ".RealmId",
                FieldType = DataType.Text,
                NotNull = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                EndPointId,
                RealmId
            };
        }

        /// <summary>
        /// Declared as a non-static class, unlike General, EndpointRealms and EncryptionKeys. It
        /// has only static members, so it is used the same way.
        /// </summary>
        public class BackupLocationRealms
        {
            public const string TableName = "BackupLocationRealms";

            public static FieldProperty BackupLocationId = new FieldProperty
            {
                Name = "BackupLocationId",
                FullName = TableName + ".BackupLocationId",
                FieldType = DataType.Text,
                NotNull = true
            };

            /// <summary>
            /// RealmId is the only column of this table flagged PrimaryKey. BackupLocationId and
            /// CustomerId are not.
            /// </summary>
            public static FieldProperty RealmId = new FieldProperty
            {
                Name = "RealmId",
                FullName = TableName + ".RealmId",
                FieldType = DataType.Text,
                NotNull = true,
                PrimaryKey = true
            };

            public static FieldProperty CustomerId = new FieldProperty
            {
                Name = "CustomerId",
                FullName = TableName + ".CustomerId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                BackupLocationId,
                RealmId,
                CustomerId
            };
        }

        /// <summary>
        /// All three columns set PrimaryKey to false, so no column of this table is flagged as a
        /// key.
        /// </summary>
        public class KeyGroups
        {
            public const string TableName = "KeyGroups";
            public static FieldProperty KeyGroupId = new FieldProperty
            {
                Name = "KeyGroupId",
                FullName = TableName + ".KeyGroupId",
                FieldType = DataType.Text,
                NotNull = true,
                PrimaryKey = false
            };

            public static FieldProperty RealmId = new FieldProperty
            {
                Name = "RealmId",
                FullName = TableName + ".RealmId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty CustomerId = new FieldProperty
            {
                Name = "CustomerId",
                FullName = TableName + ".CustomerId",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                KeyGroupId,
                RealmId,
                CustomerId
            };
        }

        /// <summary>
        /// Names here come from nameof, so each column name equals its field name. For example,
        /// KeyGroupId gives the full name EncryptionKeys.KeyGroupId.
        /// </summary>
        public static class EncryptionKeys
        {
            public const string TableName = "EncryptionKeys";
            public static FieldProperty KeyGroupId = new FieldProperty
            {
                Name = nameof(KeyGroupId),
                FullName = TableName + "." + nameof(KeyGroupId),
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty EncryptionKey = new FieldProperty
            {
                Name = nameof(EncryptionKey),
                FullName = TableName + "." + nameof(EncryptionKey),
                FieldType = DataType.Text,
                NotNull = true
            };

            /// <summary>
            /// This is the only Blob column in the schema; every other column is Text.
            /// </summary>
            public static FieldProperty KCV = new FieldProperty
            {
                Name = nameof(KCV),
                FullName = TableName + "." + nameof(KCV),
                FieldType = DataType.Blob,
                NotNull = true
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                KeyGroupId,
                EncryptionKey,
                KCV
            };
        }
    }
}
