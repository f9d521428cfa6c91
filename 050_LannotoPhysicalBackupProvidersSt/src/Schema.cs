using Lannoto.Common.Database.Contract;

namespace Lannoto.PhysicalBackup.Providers.StorageHistory
{
    using Lannoto.Contracts.Data.Database;

    /// <summary>
    ///     Defines the <see cref="Schema" />.
    /// </summary>
    internal class Schema
    {
        #region Interface

        /// <summary>
        ///     Defines the <see cref="StorageEntry" />.
        /// </summary>
        public static class StorageEntry
        {
            #region Class variables

            /// <summary>
            ///     The TableName.
            /// </summary>
            public static string TableName = "StorageEntry";

            /// <summary>
            ///     The Timestamp.
            /// </summary>
            public static FieldProperty Timestamp = new FieldProperty
            {
                FieldType = DataType.Integer,
                Name = "Timestamp",
                FullName = $"{TableName}.Timestamp",
                PrimaryKey = true,
                NotNull = true
            };

            /// <summary>
            ///     The LocationId.
            /// </summary>
            public static FieldProperty LocationId = new FieldProperty
            {
                FieldType = DataType.Text,
                Name = "LocationId",
                FullName = $"{TableName}.LocationId",
                PrimaryKey = false,
                NotNull = true
            };

            /// <summary>
            ///     The ActualSize.
            /// </summary>
            public static FieldProperty ActualSize = new FieldProperty
            {
                FieldType = DataType.Integer,
                Name = "ActualSize",
                FullName = $"{TableName}.ActualSize",
                PrimaryKey = false,
                NotNull = true
            };

            /// <summary>
            ///     The OriginalSize.
            /// </summary>
            public static FieldProperty OriginalSize = new FieldProperty
            {
                FieldType = DataType.Integer,
                Name = "OriginalSize",
                FullName = $"{TableName}.OriginalSize",
                NotNull = true
            };

            /// <summary>
            ///     The Fields.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<FieldProperty> Fields = new System.Collections.Generic.List<FieldProperty>
            {
                Timestamp,
                LocationId,
                ActualSize,
                OriginalSize
            };

            #endregion
        }

        /// <summary>
        ///     Defines the <see cref="BackupLocation" />.
        /// </summary>
        public static class BackupLocation
        {
            #region Class variables

            /// <summary>
            ///     The TableName.
            /// </summary>
            public static string TableName = "BackupLocation";

            /// <summary>
            ///     The LocationId.
            /// </summary>
            public static FieldProperty LocationId = new FieldProperty
            {
                FieldType = DataType.Text,
                Name = "LocationId",
                FullName = $"{TableName}.LocationId",
                PrimaryKey = true,
                NotNull = true
            };

            /// <summary>
            ///     The Description.
            /// </summary>
            public static FieldProperty Description = new FieldProperty
            {
                FieldType = DataType.Text,
                Name = "Description",
                FullName = $"{TableName}.Description",
                PrimaryKey = false,
                NotNull = true
            };

            /// <summary>
            ///     The Type.
            /// </summary>
            public static FieldProperty Type = new FieldProperty
            {
                FieldType = DataType.Integer,
                Name = "Type",
                FullName = $"{TableName}.Type",
                NotNull = true
            };

            /// <summary>
            ///     The Fields.
            /// </summary>
            public static System.Collections.Generic.IEnumerable<FieldProperty> Fields = new System.Collections.Generic.List<FieldProperty>
            {
                LocationId,
                Description,
                Type
            };

            #endregion
        }

        #endregion
    }
}
