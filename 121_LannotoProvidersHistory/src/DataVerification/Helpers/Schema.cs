/*
 * Describes three data-verification tables in the same shape as the chart schema. Each has a
 * TableName string, one FieldProperty per column with FullName formatted as table dot column, and
 * a Fields list of all its descriptors. Static initializers run in textual order within each
 * nested class, so TableName must stay first and each Fields list last. BackupLocationDbId is the
 * only descriptor in either schema marked PrimaryKey.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.DataVerification.Helpers
{
    /// <summary>
    /// Only the namespace separates this Schema from the one in Charts.Helpers, so a using
    /// directive for both namespaces makes the bare name ambiguous.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Thirteen columns, and only the key column sets NotNull.
        /// </summary>
        public static class BackupLocation
        {
            public static string TableName = "BackupLocation";

            /// <summary>
            /// NotNull and PrimaryKey are set only on this column in this file; the other two
            /// tables here have no column with either flag.
            /// </summary>
            public static FieldProperty BackupLocationDbId = new FieldProperty
            {
                Name = "BackupLocationDbId",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationDbId"),
                FieldType = DataType.Integer,
                NotNull = true,
                PrimaryKey = true
            };

            public static FieldProperty BackupLocationDescription = new FieldProperty
            {
                Name = "BackupLocationDescription",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationDescription"),
                FieldType = DataType.Integer
            };

            public static FieldProperty BackupLocationType = new FieldProperty
            {
                Name = "BackupLocationType",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationType"),
                FieldType = DataType.Text
            };

            public static FieldProperty CurrentJobId = new FieldProperty
            {
                Name = "CurrentJobId",
                FullName = string.Format("{0}.{1}", TableName, "CurrentJobId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty PreviousJobId = new FieldProperty
            {
                Name = "PreviousJobId",
                FullName = string.Format("{0}.{1}", TableName, "PreviousJobId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty PercentageScanned = new FieldProperty
            {
                Name = "PercentageScanned",
                FullName = string.Format("{0}.{1}", TableName, "PercentageScanned"),
                FieldType = DataType.Text
            };

            public static FieldProperty ScanCompleted = new FieldProperty
            {
                Name = "ScanCompleted",
                FullName = string.Format("{0}.{1}", TableName, "ScanCompleted"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Scan start and scan end each take three columns: the date and its Tz are Integer,
            /// and the Offset is Text. ScanEndDate, ScanEndDateTz and ScanEndDateOffset below
            /// repeat this pattern.
            /// </summary>
            public static FieldProperty ScanStartDate = new FieldProperty
            {
                Name = "ScanStartDate",
                FullName = string.Format("{0}.{1}", TableName, "ScanStartDate"),
                FieldType = DataType.Integer
            };

            public static FieldProperty ScanStartDateTz = new FieldProperty
            {
                Name = "ScanStartDateTz",
                FullName = string.Format("{0}.{1}", TableName, "ScanStartDateTz"),
                FieldType = DataType.Integer
            };

            public static FieldProperty ScanStartDateOffset = new FieldProperty
            {
                Name = "ScanStartDateOffset",
                FullName = string.Format("{0}.{1}", TableName, "ScanStartDateOffset"),
                FieldType = DataType.Text
            };

            public static FieldProperty ScanEndDate = new FieldProperty
            {
                Name = "ScanEndDate",
                FullName = string.Format("{0}.{1}", TableName, "ScanEndDate"),
                FieldType = DataType.Integer
            };

            public static FieldProperty ScanEndDateTz = new FieldProperty
            {
                Name = "ScanEndDateTz",
                FullName = string.Format("{0}.{1}", TableName, "ScanEndDateTz"),
                FieldType = DataType.Integer
            };

            public static FieldProperty ScanEndDateOffset = new FieldProperty
            {
                Name = "ScanEndDateOffset",
                FullName = string.Format("{0}.{1}", TableName, "ScanEndDateOffset"),
                FieldType = DataType.Text
            };


            /// <summary>
            /// Thirteen entries in declaration order. The list must follow all of them, since a
            /// descriptor declared after it would still be null when the list is built.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                BackupLocationDbId, BackupLocationDescription, BackupLocationType, CurrentJobId, PreviousJobId, PercentageScanned,
                ScanCompleted, ScanStartDate, ScanStartDateTz, ScanStartDateOffset, ScanEndDate, ScanEndDateTz, ScanEndDateOffset
            };
        }

        /// <summary>
        /// Seven columns, none with NotNull set. The backup location column here is named
        /// BackupLocationId, not BackupLocationDbId as in BackupLocation, so code matching columns
        /// by Name will not pair them.
        /// </summary>
        public static class AffectedVirtualMachine
        {
            public static string TableName = "AffectedVirtualMachine";

            public static FieldProperty VirtualMachineDbId = new FieldProperty
            {
                Name = "VirtualMachineDbId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineDbId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty BackupLocationId = new FieldProperty
            {
                Name = "BackupLocationId",
                FullName = string.Format("{0}.{1}", TableName, "BackupLocationId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty RealmId = new FieldProperty
            {
                Name = "RealmId",
                FullName = string.Format("{0}.{1}", TableName, "RealmId"),
                FieldType = DataType.Integer
            };

            /// <summary>
            /// VersionTime is a single Integer column, without the Tz and Offset companions that
            /// the scan dates in BackupLocation use.
            /// </summary>
            public static FieldProperty VersionTime = new FieldProperty
            {
                Name = "VersionTime",
                FullName = string.Format("{0}.{1}", TableName, "VersionTime"),
                FieldType = DataType.Integer
            };

            public static FieldProperty Dismissed = new FieldProperty
            {
                Name = "Dismissed",
                FullName = string.Format("{0}.{1}", TableName, "Dismissed"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Seven entries in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineDbId, VirtualMachineSystemId, ClusterId, BackupLocationId, RealmId, VersionTime, Dismissed
            };
        }

        /// <summary>
        /// Five columns, none with NotNull set. ClusterId and VirtualMachineSystemId repeat the
        /// Integer columns of AffectedVirtualMachine, while the two name columns are Text.
        /// </summary>
        public static class VirtualMachineDetails
        {
            public static string TableName = "VirtualMachineDetails";

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = string.Format("{0}.{1}", TableName, "ClusterId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineSystemId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty HostId = new FieldProperty
            {
                Name = "HostId",
                FullName = string.Format("{0}.{1}", TableName, "HostId"),
                FieldType = DataType.Integer
            };

            public static FieldProperty VirtualMachineName = new FieldProperty
            {
                Name = "VirtualMachineName",
                FullName = string.Format("{0}.{1}", TableName, "VirtualMachineName"),
                FieldType = DataType.Text
            };

            public static FieldProperty HostName = new FieldProperty
            {
                Name = "HostName",
                FullName = string.Format("{0}.{1}", TableName, "HostName"),
                FieldType = DataType.Text
            };

            /// <summary>
            /// Five entries; like every Fields list in both files, it is built after its
            /// descriptors and keeps their order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ClusterId, VirtualMachineSystemId, HostId, VirtualMachineName, HostName
            };
        }
    }
}
