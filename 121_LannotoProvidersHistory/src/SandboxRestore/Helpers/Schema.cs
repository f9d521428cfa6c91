/*
 * Describes two database tables as static column descriptors: one holds a row per successful
 * sandbox restore, and the other holds a row per file path tied to a restore. Each table's nested
 * class keeps its table name, one FieldProperty per column and a Fields list. FullName joins the
 * table name and column name with a dot.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.SandboxRestore.Helpers
{
    public static class Schema
    {
        public static class SuccessfulSandboxRestore
        {
            /// <summary>
            /// Static initializers run in textual order, so TableName must stay above the
            /// descriptors that read it. If it were moved below them, each FullName would be built
            /// from null: "RowId" would get ".RowId" instead of "SuccessfulSandboxRestore.RowId".
            /// </summary>
            public static string TableName = "SuccessfulSandboxRestore";

            /// <summary>
            /// RowId is not in Fields below, so any code that enumerates Fields never sees this
            /// column.
            /// </summary>
            public static FieldProperty RowId = new FieldProperty()
            {
                Name = "RowId",
                FullName = string.Format("{0}.{1}", TableName, "RowId"),
                FieldType = DataType.Integer
            };
            /// <summary>
            /// This text key is the only column here marked PrimaryKey and NotNull.
            /// </summary>
            public static FieldProperty SuccessfulSandboxRestoreId = new FieldProperty { Name = "SuccessfulSandboxRestoreId", FullName = TableName + ".SuccessfulSandboxRestoreId", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// The restore time is stored as Text, like DeleteAt, while Deleted is stored as
            /// Integer.
            /// </summary>
            public static FieldProperty SandboxRestoreTime = new FieldProperty { Name = "SandboxRestoreTime", FullName = TableName + ".SandboxRestoreTime", FieldType = DataType.Text };
            public static FieldProperty RestoredVirtualMachineName = new FieldProperty { Name = "RestoredVirtualMachineName", FullName = TableName + ".RestoredVirtualMachineName", FieldType = DataType.Text };
            public static FieldProperty RestoredVirtualMachineSystemId = new FieldProperty { Name = "RestoredVirtualMachineSystemId", FullName = TableName + ".RestoredVirtualMachineSystemId", FieldType = DataType.Text };
            public static FieldProperty RestoreToHostId = new FieldProperty { Name = "RestoreToHostId", FullName = TableName + ".RestoreToHostId", FieldType = DataType.Text };
            public static FieldProperty RestoreToUnconfiguredHostAddress = new FieldProperty { Name = "RestoreToUnconfiguredHostAddress", FullName = TableName + ".RestoreToUnconfiguredHostAddress", FieldType = DataType.Text };
            public static FieldProperty RestoreToUnconfiguredHostAuthToken = new FieldProperty { Name = "RestoreToUnconfiguredHostAuthToken", FullName = TableName + ".RestoreToUnconfiguredHostAuthToken", FieldType = DataType.Text };
            public static FieldProperty DeleteAt = new FieldProperty { Name = "DeleteAt", FullName = TableName + ".DeleteAt", FieldType = DataType.Text };
            public static FieldProperty Deleted = new FieldProperty { Name = "Deleted", FullName = TableName + ".Deleted", FieldType = DataType.Integer };

            /// <summary>
            /// The list is filled from fields declared above it. If it were moved above them, it
            /// would hold nulls, because those fields would not yet be initialized.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                SuccessfulSandboxRestoreId,
                SandboxRestoreTime,
                RestoredVirtualMachineName,
                RestoredVirtualMachineSystemId,
                RestoreToHostId,
                RestoreToUnconfiguredHostAddress,
                RestoreToUnconfiguredHostAuthToken,
                DeleteAt,
                Deleted
            };
        }

        public static class SuccessfulSandboxRestoreFiles
        {
            public static string TableName = "SuccessfulSandboxRestoreFiles";

            public static FieldProperty SuccessfulSandboxRestoreFileId = new FieldProperty()
            {
                Name = "SuccessfulSandboxRestoreFileId",
                FullName = TableName + ".SuccessfulSandboxRestoreFileId",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true
            };
            /// <summary>
            /// The member is named SuccessfulSandboxRestoreFk, but the column name is
            /// SuccessfulSandboxRestoreId, the same as the key column of the restore table.
            /// </summary>
            public static FieldProperty SuccessfulSandboxRestoreFk = new FieldProperty()
            {
                Name = "SuccessfulSandboxRestoreId",
                FullName = TableName + ".SuccessfulSandboxRestoreId",
                FieldType = DataType.Text
            };
            public static FieldProperty SuccessfulSandboxRestoreFilePath = new FieldProperty
            {
                Name = "SuccessfulSandboxRestoreFilePath",
                FullName = TableName + ".SuccessfulSandboxRestoreFilePath",
                FieldType = DataType.Text
            };
            /// <summary>
            /// This list holds all three columns of this table, in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>()
            {
                SuccessfulSandboxRestoreFileId,
                SuccessfulSandboxRestoreFk,
                SuccessfulSandboxRestoreFilePath
            };
        }
    }
}
