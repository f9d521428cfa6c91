/*
 * Defines the columns of the ErrorMessageItems table as static FieldProperty entries nested in the
 * partial Schema class. Each entry pairs a column name with a Text or Integer type, and Fields
 * gathers them for code that needs the whole column set.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.History.Cache.Errors
{
    public partial class Schema
    {
        public static class ErrorMessageItems
        {
            /// <summary>
            /// Static initializers run in textual order, so TableName must stay above Guid. If it
            /// were moved below, Guid's FullName would be built while TableName is still null,
            /// giving ".Guid".
            /// </summary>
            public static string TableName = "ErrorMessageItems";

            /// <summary>
            /// Guid is the primary key and the only column here given a table-qualified FullName;
            /// the others set only Name.
            /// </summary>
            public static FieldProperty Guid = new FieldProperty {
                Name = nameof(Guid),
                FullName = $"{TableName}.{nameof(Guid)}",
                FieldType = DataType.Text,
                PrimaryKey = true
            };

            public static FieldProperty ErrorMessageGuid = new FieldProperty {
                Name = nameof(ErrorMessageGuid),
                FieldType = DataType.Text
            };

            public static FieldProperty SystemError = new FieldProperty {
                Name = nameof(SystemError),
                FieldType = DataType.Integer
            };

            public static FieldProperty ErrorCode = new FieldProperty {
                Name = nameof(ErrorCode),
                FieldType = DataType.Text
            };

            public static FieldProperty Parameters = new FieldProperty {
                Name = nameof(Parameters),
                FieldType = DataType.Text
            };

            public static FieldProperty Sequence = new FieldProperty {
                Name = nameof(Sequence),
                FieldType = DataType.Integer
            };

            /// <summary>
            /// ErrorInfoType is the only column that sets NotNull, and it sets it explicitly to
            /// false.
            /// </summary>
            public static FieldProperty ErrorInfoType = new FieldProperty
            {
                Name = nameof(ErrorInfoType),
                FieldType = DataType.Text,
                NotNull = false
            };

            public static FieldProperty TopLevelItem = new FieldProperty {
                Name = nameof(TopLevelItem),
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Fields lists TopLevelItem before ErrorInfoType, the reverse of their declaration
            /// order, so code walking Fields sees them that way. The list must stay below every
            /// field it names, or it would capture nulls.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Guid,
                ErrorMessageGuid,
                SystemError,
                ErrorCode,
                Parameters,
                Sequence,
                TopLevelItem,
                ErrorInfoType
            };
        }
    }
}
