/*
 * Defines the ErrorMessages table columns as static FieldProperty entries in the partial Schema
 * class and collects them into Fields. Each entry pairs a column name with a Text or Integer type.
 * Names here are string literals, not nameof, so renaming a member leaves its column name
 * unchanged. Guid is the primary key. Guid and RowId are the only entries with a table-qualified
 * FullName.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.History.Cache.Errors
{
    public partial class Schema
    {
        public static class ErrorMessages
        {
            /// <summary>
            /// TableName must stay above RowId and Guid because static initializers run in textual
            /// order. Otherwise their FullName concatenation would read a null TableName and yield
            /// ".RowId" and ".Guid".
            /// </summary>
            public static string TableName = "ErrorMessages";

            /// <summary>
            /// RowId has a qualified FullName but is not listed in Fields, so iterating Fields
            /// never yields it.
            /// </summary>
            public static FieldProperty RowId = new FieldProperty
            {
                Name = "RowId",
                FullName = TableName + ".RowId",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// Guid is the only entry in this class marked PrimaryKey.
            /// </summary>
            public static FieldProperty Guid = new FieldProperty
            {
                Name = "Guid", 
                FullName = TableName + ".Guid", 
                FieldType = DataType.Text,
                PrimaryKey = true
            };
            /// <summary>
            /// The error time is spread over three columns: ErrorTime and ErrorTimeTz as Text and
            /// ErrorTimeOffset as Integer. This schema fixes no format for any of them.
            /// </summary>
            public static FieldProperty ErrorTime = new FieldProperty
            {
                Name = "ErrorTime", 
                FieldType = DataType.Text
            };
            public static FieldProperty ErrorTimeTz = new FieldProperty
            {
                Name = "ErrorTimeTz", 
                FieldType = DataType.Text
            };
            public static FieldProperty ErrorTimeOffset = new FieldProperty
            {
                Name = "ErrorTimeOffset",
                FieldType = DataType.Integer
            };
            /// <summary>
            /// The identifiers below, such as ErrorGroupGuid, VmGuid, HostGuid and ClusterGuid, are
            /// plain Text columns, and none is declared as a key or a link to another table.
            /// </summary>
            public static FieldProperty ErrorGroupGuid = new FieldProperty
            {
                Name = "ErrorGroupGuid", 
                FieldType = DataType.Text
            };
            public static FieldProperty VmGuid = new FieldProperty
            {
                Name = "VmGuid", 
                FieldType = DataType.Text
            };
            public static FieldProperty VmName = new FieldProperty
            {
                Name = "VmName", 
                FieldType = DataType.Text
            };
            public static FieldProperty HostGuid = new FieldProperty
            {
                Name = "HostGuid", 
                FieldType = DataType.Text
            };
            public static FieldProperty HostName = new FieldProperty
            {
                Name = "HostName", 
                FieldType = DataType.Text
            };
            public static FieldProperty ClusterGuid = new FieldProperty
            {
                Name = "ClusterGuid", 
                FieldType = DataType.Text
            };
            /// <summary>
            /// OperationType, VssError, VssAgentError, Severity and HidePopup are Integer columns;
            /// this schema defines no allowed values for them.
            /// </summary>
            public static FieldProperty OperationType = new FieldProperty
            {
                Name = "OperationType",
                FieldType = DataType.Integer
            };
            public static FieldProperty JobId = new FieldProperty
            {
                Name = "JobId", 
                FieldType = DataType.Text
            };
            public static FieldProperty VssError = new FieldProperty
            {
                Name = "VssError", 
                FieldType = DataType.Integer
            };
            public static FieldProperty VssAgentError = new FieldProperty
            {
                Name = "VssAgentError", 
                FieldType = DataType.Integer
            };
            public static FieldProperty Severity = new FieldProperty
            {
                Name = "Severity", 
                FieldType = DataType.Integer
            };
            public static FieldProperty HidePopup = new FieldProperty
            {
                Name = "HidePopup",
                FieldType = DataType.Integer
            };

            public static FieldProperty BackupLocationId = new FieldProperty {
                Name = "BackupLocationId",
                FieldType = DataType.Text
            };

            public static FieldProperty ShareUnavailable = new FieldProperty {
                Name = "ShareUnavailable",
                FieldType = DataType.Integer
            };

            public static FieldProperty ErrorMessageBackupType = new FieldProperty
            {
                Name = "ErrorMessageBackupType",
                FieldType = DataType.Integer
            };

            /// <summary>
            /// Fields holds every column declared above except RowId, in its own order, with
            /// HidePopup before Severity. It must stay last so that every referenced field is
            /// already initialized rather than null.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Guid,
                ErrorTime,
                ErrorTimeTz,
                ErrorTimeOffset,
                ErrorGroupGuid,
                VmGuid,
                VmName,
                HostGuid,
                HostName,
                ClusterGuid,
                OperationType,
                JobId,
                VssError,
                VssAgentError,
                HidePopup,
                Severity,
                BackupLocationId,
                ShareUnavailable,
                ErrorMessageBackupType
            };
        }
    }
}
