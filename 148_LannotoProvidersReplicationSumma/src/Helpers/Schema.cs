/*
 * Declares column metadata for three tables as static FieldProperty objects, grouped by nested
 * class. Each group has a TableName, one field per column and a Fields list in declaration order.
 * Each FullName is built by interpolation from TableName while the static fields initialize,
 * giving "Table.Column" form. Because static initializers run in textual order, TableName must
 * stay above the fields and Fields must stay below them. Reassigning TableName later does not
 * change FullName values already built.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Data.Database.Enums;

namespace Lannoto.Providers.ReplicationSummary.Helpers
{
    /// <summary>
    /// Holds no instance state. All metadata lives in the nested static classes.
    /// </summary>
    public class Schema
    {
        public Schema()
        {
        }

        /// <summary>
        /// Only Id sets PrimaryKey true and NotNull. HostType and HostOperatingSystemType are
        /// Integer, and every other column is Text.
        /// </summary>
        public static class Infrastructure
        {
            /// <summary>
            /// If this moved below Id, the interpolation would see null and Id.FullName would
            /// become ".Id".
            /// </summary>
            public static string TableName = "Infrastructure";


            /// <summary>
            /// The key is Text, not Integer.
            /// </summary>
            public static FieldProperty Id = new FieldProperty { Name = "Id", FullName = $"{TableName}.Id", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty ClusterId = new FieldProperty { Name = "ClusterId", FullName = $"{TableName}.ClusterId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty HostId = new FieldProperty { Name = "HostId", FullName = $"{TableName}.HostId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty HostType = new FieldProperty { Name = "HostType", FullName = $"{TableName}.HostType", PrimaryKey = false, FieldType = DataType.Integer };
            public static FieldProperty HostOperatingSystemType = new FieldProperty { Name = "HostOperatingSystemType", FullName = $"{TableName}.HostOperatingSystemType", PrimaryKey = false, FieldType = DataType.Integer };
            public static FieldProperty HostName = new FieldProperty { Name = "HostName", FullName = $"{TableName}.HostName", PrimaryKey = false, FieldType = DataType.Text };
            /// <summary>
            /// Name and FullName use the string "Hostlabel", unlike the member name HostLabel.
            /// Anything matching columns by name must use the string as written.
            /// </summary>
            public static FieldProperty HostLabel = new FieldProperty { Name = "Hostlabel", FullName = $"{TableName}.Hostlabel", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty VirtualMachineId = new FieldProperty { Name = "VirtualMachineId", FullName = $"{TableName}.VirtualMachineId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty VirtualMachineSystemId = new FieldProperty { Name = "VirtualMachineSystemId", FullName = $"{TableName}.VirtualMachineSystemId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty VirtualMachineName = new FieldProperty { Name = "VirtualMachineName", FullName = $"{TableName}.VirtualMachineName", PrimaryKey = false, FieldType = DataType.Text };

            /// <summary>
            /// The list holds the field values present at initialization, so assigning a new
            /// FieldProperty to a field later is not reflected here.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                ClusterId,
                HostId,
                HostType,
                HostOperatingSystemType,
                HostName,
                HostLabel,
                VirtualMachineId,
                VirtualMachineSystemId,
                VirtualMachineName,
            };
        }

        /// <summary>
        /// Id is the only primary key. Id and InfrastructureFk are the only NotNull columns.
        /// </summary>
        public static class ReplicationSummary
        {
            /// <summary>
            /// Must stay above the fields below for the same initialization-order reason as in
            /// Infrastructure.
            /// </summary>
            public static string TableName = "ReplicationSummary";

            public static FieldProperty Id = new FieldProperty { Name = "Id", FullName = $"{TableName}.Id", PrimaryKey = true, FieldType = DataType.Text, NotNull = true };
            /// <summary>
            /// Text, the same DataType as Infrastructure.Id.
            /// </summary>
            public static FieldProperty InfrastructureFk = new FieldProperty { Name = "InfrastructureFk", FullName = $"{TableName}.InfrastructureFk", PrimaryKey = false, FieldType = DataType.Text, NotNull = true };
            public static FieldProperty LastReplicationJobId = new FieldProperty { Name = "LastReplicationJobId", FullName = $"{TableName}.LastReplicationJobId", PrimaryKey = false, FieldType = DataType.Text };
            /// <summary>
            /// This time column and LastReplicationTime are both declared as Text, not as an
            /// Integer or date type.
            /// </summary>
            public static FieldProperty LastSuccessfulReplicationTime = new FieldProperty { Name = "LastSuccessfulReplicationTime", FullName = $"{TableName}.LastSuccessfulReplicationTime", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty LastReplicationTime = new FieldProperty { Name = "LastReplicationTime", FullName = $"{TableName}.LastReplicationTime", PrimaryKey = false, FieldType = DataType.Text };
            /// <summary>
            /// LastReplicationResult, BootState and Deleted are this table's Integer columns.
            /// </summary>
            public static FieldProperty LastReplicationResult = new FieldProperty { Name = "LastReplicationResult", FullName = $"{TableName}.LastReplicationResult", PrimaryKey = false, FieldType = DataType.Integer };
            public static FieldProperty BootState = new FieldProperty { Name = "BootState", FullName = $"{TableName}.BootState", PrimaryKey = false, FieldType = DataType.Integer };
            public static FieldProperty BootedVmId = new FieldProperty { Name = "BootedVmId", FullName = $"{TableName}.BootedVmId", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty LastOperationError = new FieldProperty { Name = "LastOperationError", FullName = $"{TableName}.LastOperationError", PrimaryKey = false, FieldType = DataType.Text };
            /// <summary>
            /// Text, the same DataType as ReplicationTargetHost.ReplicationTargetHostId.
            /// </summary>
            public static FieldProperty ReplicationTargetHostIdFk = new FieldProperty { Name = "ReplicationTargetHostIdFk", FullName = $"{TableName}.ReplicationTargetHostIdFk", PrimaryKey = false, FieldType = DataType.Text };
            public static FieldProperty ReplicationAosAccountId = new FieldProperty { Name = "ReplicationAosAccountId", FullName = $"{TableName}.ReplicationAosAccountId", PrimaryKey = false, FieldType = DataType.Text };
            /// <summary>
            /// This is the only column in the file that sets CaseSensitivity, here
            /// OrdinalIgnoreCase. Every other column leaves it at FieldProperty's default.
            /// </summary>
            public static FieldProperty ReplicationAosUsername = new FieldProperty { Name = "ReplicationAosUsername", FullName = $"{TableName}.ReplicationAosUsername", PrimaryKey = false, FieldType = DataType.Text, CaseSensitivity = ComparisonMode.OrdinalIgnoreCase };
            public static FieldProperty Deleted = new FieldProperty { Name = "Deleted", FullName = $"{TableName}.Deleted", PrimaryKey = false, FieldType = DataType.Integer };

            /// <summary>
            /// Thirteen entries, in the same order as the declarations above.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                InfrastructureFk,
                LastReplicationJobId,
                LastSuccessfulReplicationTime,
                LastReplicationTime,
                LastReplicationResult,
                BootState,
                BootedVmId,
                LastOperationError,
                ReplicationTargetHostIdFk,
                ReplicationAosAccountId,
                ReplicationAosUsername,
                Deleted

            };
        }

        /// <summary>
        /// The key column here is named ReplicationTargetHostId instead of Id. Both the key and the
        /// address column set NotNull.
        /// </summary>
        public static class ReplicationTargetHost
        {
            /// <summary>
            /// Must stay above the fields below, since their FullName values read it during static
            /// initialization.
            /// </summary>
            public static string TableName = "ReplicationTargetHost";

            public static FieldProperty ReplicationTargetHostId = new FieldProperty
            {
                Name = "ReplicationTargetHostId",
                FullName = $"{TableName}.ReplicationTargetHostId",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty ReplicationTargetHostAddress = new FieldProperty
            {
                Name = "ReplicationTargetHostAddress",
                FullName = $"{TableName}.ReplicationTargetHostAddress",
                PrimaryKey = false,
                FieldType = DataType.Text,
                NotNull = true
            };

            public static FieldProperty ReplicationTargetHostName = new FieldProperty
            {
                Name = "ReplicationTargetHostName",
                FullName = $"{TableName}.ReplicationTargetHostName",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            /// <summary>
            /// ReplicationTargetHostType and ReplicationTargetHostOperatingSystemType are this
            /// table's Integer columns. The rest are Text.
            /// </summary>
            public static FieldProperty ReplicationTargetHostType = new FieldProperty
            {
                Name = "ReplicationTargetHostType",
                FullName = $"{TableName}.ReplicationTargetHostType",
                PrimaryKey = false,
                FieldType = DataType.Integer,
            };

            public static FieldProperty ReplicationTargetHostDisplayName = new FieldProperty
            {
                Name = "ReplicationTargetHostDisplayName",
                FullName = $"{TableName}.ReplicationTargetHostDisplayName",
                PrimaryKey = false,
                FieldType = DataType.Text
            };

            public static FieldProperty ReplicationTargetHostOperatingSystemType = new FieldProperty
            {
                Name = "ReplicationTargetHostOperatingSystemType",
                FullName = $"{TableName}.ReplicationTargetHostOperatingSystemType",
                PrimaryKey = false,
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Six entries, with the key first and the rest in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ReplicationTargetHostId,
                ReplicationTargetHostAddress,
                ReplicationTargetHostName,
                ReplicationTargetHostType,
                ReplicationTargetHostDisplayName,
                ReplicationTargetHostOperatingSystemType
            };
        }
    }
}
