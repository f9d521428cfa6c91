/*
 * Describes the two storage history tables as static field descriptions; the provider passes the
 * Schema type to the schema setup step when it opens the database. StorageEntry holds size records
 * keyed by timestamp, each pointing at a location through LocationId. BackupLocation holds one row
 * per location, with its path as text and its location type as an integer.
 */
using Lannoto.Contracts.Data.Database;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Providers.StorageHistory
{
    internal class Schema
    {
        public static class StorageEntry
        {
            /// <summary>
            /// Declared before the fields that use it: static initializers run in text order, so
            /// moving it below them would build FullName from null and give values such as
            /// ".Timestamp".
            /// </summary>
            public static string TableName = "StorageEntry";

            /// <summary>
            /// Marked as the primary key; it holds the UTC DateTime.ToBinary value that Results
            /// writes.
            /// </summary>
            public static FieldProperty Timestamp =
                new FieldProperty
                {
                    Name = "Timestamp",
                    FullName = TableName + ".Timestamp",
                    PrimaryKey = true,
                    FieldType = DataType.Integer,
                    NotNull = true
                };

            /// <summary>
            /// Text column holding the GUID of the BackupLocation row the entry belongs to; the
            /// join queries match it against BackupLocation.LocationId.
            /// </summary>
            public static FieldProperty LocationId =
                new FieldProperty
                {
                    Name = "LocationId",
                    FullName = TableName + ".LocationId",
                    PrimaryKey = false,
                    FieldType = DataType.Text,
                    NotNull = true
                };

            public static FieldProperty ActualSize =
                new FieldProperty
                {
                    Name = "ActualSize",
                    FullName = TableName + ".ActualSize",
                    PrimaryKey = false,
                    FieldType = DataType.Integer,
                    NotNull = true
                };

            public static FieldProperty OriginalSize = 
                new FieldProperty
                {
                    Name = "OriginalSize",
                    FullName = TableName + ".OriginalSize",
                    FieldType = DataType.Integer, 
                    NotNull = true
                };

            /// <summary>
            /// Lists all four StorageEntry field descriptions together.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields =
                new List<FieldProperty>(){
            Timestamp,LocationId,ActualSize,OriginalSize
                };
        }

        public static class BackupLocation
        {
            public static string TableName = "BackupLocation";

            public static FieldProperty LocationId =
                new FieldProperty
                {
                    Name = "LocationId",
                    FullName = TableName + ".LocationId",
                    PrimaryKey = true,
                    FieldType = DataType.Text,
                    NotNull = true
                };

            public static FieldProperty Description =
                new FieldProperty
                {
                    Name = "Description",
                    FullName = TableName + ".Description",
                    PrimaryKey = false,
                    FieldType = DataType.Text,
                    NotNull = true
                };

            /// <summary>
            /// Holds the BackupLocationTypeBrief value as an integer; the latest-entry queries
            /// filter on it by its bare name, Type.
            /// </summary>
            public static FieldProperty Type =
                new FieldProperty
                {
                    Name = "Type",
                    FullName = TableName + ".Type",
                    FieldType = DataType.Integer,
                    NotNull = true
                };

            public static IEnumerable<FieldProperty> Fields =
                new List<FieldProperty>(){
            LocationId,Description, Type
                };
        }

        public Schema()
        {
        }
    }
}
