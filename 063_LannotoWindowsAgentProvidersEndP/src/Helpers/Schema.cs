/*
 * Describes two database tables, FileInfoCatalogue and VolumeInfo, as static FieldProperty
 * descriptors. Each descriptor carries a column name, a table-qualified full name, a DataType, and
 * key and nullability flags. Each nested class pairs a TableName string with one descriptor per
 * column and a Fields list that gathers them in a fixed order for code that walks the columns. All
 * values are built by static initializers in declaration order. The table name must therefore be
 * set before the descriptors that read it, and the descriptors before the list that collects them.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.WindowsAgent.Providers.EndPointCatalogue.Helpers
{
    /// <summary>
    /// Schema has no members of its own besides the two nested classes, so callers reach columns as
    /// Schema.FileInfoCatalogue.Id or Schema.VolumeInfo.Id.
    /// </summary>
    public class Schema
    {
        public class FileInfoCatalogue
        {
            /// <summary>
            /// TableName comes first because static field initializers run in textual order, and
            /// every FullName below concatenates it; placed after them it would still be null, and
            /// Id's FullName would come out as ".Id". It is a public mutable static, so reassigning
            /// it later leaves the FullName strings already built unchanged.
            /// </summary>
            public static string TableName = "FileInfoCatalogue";

            /// <summary>
            /// Id is the only column in this table flagged PrimaryKey; it is typed Number and sets
            /// no AutoIncrement, unlike VolumeInfo.Id.
            /// </summary>
            public static FieldProperty Id = new FieldProperty{
                Name = nameof(Id),
                FullName = TableName + "." + nameof(Id),
                PrimaryKey = true,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty FileReferenceNumber = new FieldProperty{
                Name = nameof(FileReferenceNumber),
                FullName = TableName + "." + nameof(FileReferenceNumber),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty FileName = new FieldProperty{
                Name = nameof(FileName),
                FullName = TableName + "." + nameof(FileName),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty FileSize = new FieldProperty{
                Name = nameof(FileSize),
                FullName = TableName + "." + nameof(FileSize),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty ValidSize = new FieldProperty{
                Name = nameof(ValidSize),
                FullName = TableName + "." + nameof(ValidSize),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty ByteOffset = new FieldProperty{
                Name = nameof(ByteOffset),
                FullName = TableName + "." + nameof(ByteOffset),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty MapppingPairs = new FieldProperty{
                Name = nameof(MapppingPairs),
                FullName = TableName + "." + nameof(MapppingPairs),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty DataStreamName = new FieldProperty{
                Name = nameof(DataStreamName),
                FullName = TableName + "." + nameof(DataStreamName),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty ParentFileReference = new FieldProperty{
                Name = nameof(ParentFileReference),
                FullName = TableName + "." + nameof(ParentFileReference),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty Attributes = new FieldProperty{
                Name = nameof(Attributes),
                FullName = TableName + "." + nameof(Attributes),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            public static FieldProperty SecurityId = new FieldProperty{
                Name = nameof(SecurityId),
                FullName = TableName + "." + nameof(SecurityId),
                PrimaryKey = false,
                FieldType = DataType.Number,
                NotNull = true
            };
            /// <summary>
            /// DateModified is the only column in this table typed DataType.Date; every other one
            /// here uses DataType.Number.
            /// </summary>
            public static FieldProperty DateModified = new FieldProperty{
                Name = nameof(DateModified),
                FullName = TableName + "." + nameof(DateModified),
                PrimaryKey = false,
                FieldType = DataType.Date,
                NotNull = true
            };
            /// <summary>
            /// Unlike the columns above, VolumeId does not assign PrimaryKey at all, so it takes
            /// whatever FieldProperty's default is rather than an explicit false.
            /// </summary>
            public static FieldProperty VolumeId = new FieldProperty{
                Name = nameof(VolumeId),
                FullName = TableName + "." + nameof(VolumeId),
                FieldType = DataType.Number,
                NotNull = true
            };

            /// <summary>
            /// Fields must follow all descriptors, since its initializer reads them when it runs
            /// and any descriptor declared below it would enter the list as null. It holds the same
            /// thirteen instances as the static fields, in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                FileReferenceNumber,
                FileName,
                FileSize,
                ValidSize,
                ByteOffset,
                MapppingPairs,
                DataStreamName,
                ParentFileReference,
                Attributes,
                SecurityId,
                DateModified,
                VolumeId
            };
        }

        /// <summary>
        /// VolumeInfo follows the same pattern, but its non-key columns set only Name, FullName and
        /// FieldType, leaving PrimaryKey and NotNull at FieldProperty's defaults.
        /// </summary>
        public class VolumeInfo
        {
            public static string TableName = "VolumeInfo";

            /// <summary>
            /// This is the only descriptor in either table with AutoIncrement set, and it is typed
            /// Integer where FileInfoCatalogue.Id uses Number.
            /// </summary>
            public static FieldProperty Id = new FieldProperty{
                Name = nameof(Id),
                FullName = TableName + "." + nameof(Id),
                PrimaryKey = true,
                FieldType = DataType.Integer,
                NotNull = true,
                AutoIncrement = true
            };
            public static FieldProperty VolumeName = new FieldProperty{
                Name = nameof(VolumeName),
                FullName = TableName + "." + nameof(VolumeName),
                FieldType = DataType.Number
            };
            public static FieldProperty DriveLetter = new FieldProperty{
                Name = nameof(DriveLetter),
                FullName = TableName + "." + nameof(DriveLetter),
                FieldType = DataType.Number
            };
            public static FieldProperty BlockSize = new FieldProperty{
                Name = nameof(BlockSize),
                FullName = TableName + "." + nameof(BlockSize),
                FieldType = DataType.Number
            };
            public static FieldProperty VolumeSize = new FieldProperty{
                Name = nameof(VolumeSize),
                FullName = TableName + "." + nameof(VolumeSize),
                FieldType = DataType.Number
            };
            public static FieldProperty StartingOffset = new FieldProperty{
                Name = nameof(StartingOffset),
                FullName = TableName + "." + nameof(StartingOffset),
                FieldType = DataType.Number
            };
            public static FieldProperty BytesPerFileRecord = new FieldProperty{
                Name = nameof(BytesPerFileRecord),
                FullName = TableName + "." + nameof(BytesPerFileRecord),
                FieldType = DataType.Number
            };
        
            /// <summary>
            /// Fields lists all seven descriptors in declaration order. A new column needs both a
            /// field above this list and an entry here, or code iterating Fields will not see it.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                VolumeName,
                DriveLetter,
                BlockSize,
                VolumeSize,
                StartingOffset,
                BytesPerFileRecord
            };
        }
    }
}
