/*
 * Declares, as static data, the column metadata for several database tables and one view. Each
 * table class holds a name string, one FieldProperty per column and a Fields list that gathers
 * those columns. A FieldProperty carries the bare column Name, a table-qualified FullName, a
 * DataType, and in some cases PrimaryKey and NotNull flags. The nested classes hold no behaviour
 * and are independent of each other. Each class's values are fixed when it is initialized, which
 * happens no later than the first read of one of its static fields. Column names repeat across
 * tables, and only FullName keeps them apart.
 */
using Lannoto.Contracts.Data.Database;
using System.Collections.Generic;

namespace Lannoto.Providers.History.Summary.Helpers
{
    /// <summary>
    /// Only a container, so members are reached by their full path. For example,
    /// Schema.SchedulePromise.VirtualMachineId.FullName yields "SchedulePromise.VirtualMachineId".
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Describes the table whose name string is "VirtualMachineSummary", not a table named
        /// after this class, so anything built from these members targets that string. Apart from
        /// the host and machine identity columns, the columns group by job kind: backup, first
        /// offsite copy, second offsite copy and verification. Most measures come as a Last...
        /// column and a LastAttempted... column.
        /// </summary>
        public static class ConfiguredVirtualMachine
        {
            /// <summary>
            /// Every FullName initializer below reads this field once, when the class is
            /// initialized, so the prefix is captured then. The field is not readonly, but
            /// assigning a new value later changes TableName alone and leaves each FullName with
            /// the old prefix. If this declaration moved below a column, that column's FullName
            /// would start with a bare dot. The field would still be null at that point, and a null
            /// interpolates as an empty string, giving ".RowId".
            /// </summary>
            public static string TableName = "VirtualMachineSummary";

            /// <summary>
            /// FullName works out as "VirtualMachineSummary" + "." + "RowId" =
            /// "VirtualMachineSummary.RowId". This Integer column has no PrimaryKey flag; in this
            /// table the flag sits on VirtualMachineId instead.
            /// </summary>
            public static FieldProperty RowId = new FieldProperty
            {
                Name = "RowId",
                FullName = $"{TableName}.{nameof(RowId)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// UnconfiguredVirtualMachine and InfrastructureSummary also have a column named
            /// ClusterId. A lookup keyed by Name alone cannot tell these apart, whereas FullName
            /// gives "VirtualMachineSummary.ClusterId". Unlike its counterpart in
            /// UnconfiguredVirtualMachine, this column has neither PrimaryKey nor NotNull.
            /// </summary>
            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = $"{TableName}.{nameof(ClusterId)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Name is a string literal while FullName uses nameof, so the two agree only while the
            /// C# field name matches the literal. Renaming this field to ServerId would give the
            /// FullName "VirtualMachineSummary.ServerId" while Name stayed "HostId".
            /// </summary>
            public static FieldProperty HostId = new FieldProperty
            {
                Name = "HostId",
                FullName = $"{TableName}.{nameof(HostId)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// HostType is declared Text, here and in UnconfiguredVirtualMachine, whereas
            /// VirtualMachineType is Integer. The two type columns are therefore not stored in the
            /// same form.
            /// </summary>
            public static FieldProperty HostType = new FieldProperty
            {
                Name = "HostType",
                FullName = $"{TableName}.{nameof(HostType)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostName = new FieldProperty
            {
                Name = "HostName",
                FullName = $"{TableName}.{nameof(HostName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostLabel = new FieldProperty
            {
                Name = "HostLabel",
                FullName = $"{TableName}.{nameof(HostLabel)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostAddress = new FieldProperty
            {
                Name = "HostAddress",
                FullName = $"{TableName}.{nameof(HostAddress)}",
                FieldType = DataType.Text
            };

            /// <summary>
            /// This is the only column in this class flagged PrimaryKey = true. NotNull is not set
            /// here, whereas the key columns of UnconfiguredVirtualMachine and SchedulePromise set
            /// it explicitly.
            /// </summary>
            public static FieldProperty VirtualMachineId = new FieldProperty
            {
                Name = "VirtualMachineId",
                FullName = $"{TableName}.{nameof(VirtualMachineId)}",
                FieldType = DataType.Text,
                PrimaryKey = true,
            };

            /// <summary>
            /// An ordinary Text column in this table. In UnconfiguredVirtualMachine the same Name
            /// is one of the key columns and is marked NotNull. SchedulePromise keys on
            /// VirtualMachineId instead, the Name of this table's key column.
            /// </summary>
            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = $"{TableName}.{nameof(VirtualMachineSystemId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty VirtualMachineType = new FieldProperty
            {
                Name = "VirtualMachineType",
                FullName = $"{TableName}.{nameof(VirtualMachineType)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty VirtualMachineName = new FieldProperty
            {
                Name = "VirtualMachineName",
                FullName = $"{TableName}.{nameof(VirtualMachineName)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Text, like the other job id columns in this class: LastOffsiteCopyJobId,
            /// LastSecondOffsiteCopyJobId and LastVerificationJobId.
            /// </summary>
            public static FieldProperty LastBackupJobId = new FieldProperty
            {
                Name = "LastBackupJobId",
                FullName = $"{TableName}.{nameof(LastBackupJobId)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Integer, as is each Result column in this class (backup, both offsite groups and
            /// verification). The meaning of each number is not set by this metadata.
            /// </summary>
            public static FieldProperty LastBackupResult = new FieldProperty
            {
                Name = "LastBackupResult",
                FullName = $"{TableName}.{nameof(LastBackupResult)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Every time column in this class is declared Text rather than a date type. That
            /// covers the Next..., ...ScheduleTime and LastAttempted...Time columns and
            /// ImmutableExpiryDate. Ordering or comparing these values therefore rests on the
            /// textual form of what is stored.
            /// </summary>
            public static FieldProperty LastBackupTime = new FieldProperty
            {
                Name = "LastBackupTime",
                FullName = $"{TableName}.{nameof(LastBackupTime)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Pairs with LastBackupTime. The same Last/LastAttempted pairing repeats for location,
            /// the two total sizes, the transfer sizes and duration, and again in each offsite
            /// group. A new measure in this pattern takes one column per variant per group. For
            /// example, two variants across three groups gives six columns.
            /// </summary>
            public static FieldProperty LastAttemptedBackupTime = new FieldProperty
            {
                Name = "LastAttemptedBackupTime",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastBackupLocation = new FieldProperty
            {
                Name = "LastBackupLocation",
                FullName = $"{TableName}.{nameof(LastBackupLocation)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Declared Text although it holds a size, while TotalBackupSize and the
            /// ...TransferSize columns are Integer. The two kinds of size column cannot be handled
            /// alike without converting.
            /// </summary>
            public static FieldProperty LastBackupTotalVmSourceSize = new FieldProperty
            {
                Name = "LastBackupTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastBackupTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastBackupTotalLatestSize = new FieldProperty
            {
                Name = "LastBackupTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastBackupTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Integer, like Configured, MarkedForDeletion, HostRemoved and the ...HasWarnings
            /// columns. Nothing in this metadata limits these columns to particular values.
            /// </summary>
            public static FieldProperty LastBackupIsInterim = new FieldProperty
            {
                Name = "LastBackupIsInterim",
                FullName = $"{TableName}.{nameof(LastBackupIsInterim)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Declared after LastBackupIsInterim but placed before it in Fields. Declaration order
            /// matters only for initialization, while enumerating Fields yields the list's own
            /// order.
            /// </summary>
            public static FieldProperty LastAttemptedBackupLocation = new FieldProperty
            {
                Name = "LastAttemptedBackupLocation",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupLocation)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedBackupTotalVmSourceSize = new FieldProperty
            {
                Name = "LastAttemptedBackupTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedBackupTotalLatestSize = new FieldProperty
            {
                Name = "LastAttemptedBackupTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty NextBackupTime = new FieldProperty
            {
                Name = "NextBackupTime",
                FullName = $"{TableName}.{nameof(NextBackupTime)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Integer, unlike the per-run ...TotalVmSourceSize and ...TotalLatestSize columns,
            /// which are Text. TotalOffsiteCopySize and TotalSecondOffsiteCopySize use the same
            /// Integer form.
            /// </summary>
            public static FieldProperty TotalBackupSize = new FieldProperty
            {
                Name = "TotalBackupSize",
                FullName = $"{TableName}.{nameof(TotalBackupSize)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Original and processed transfer sizes are separate Integer columns, and each has a
            /// LastAttempted twin. The backup group alone therefore has four:
            /// LastBackupOriginalTransferSize, LastAttemptedBackupOriginalTransferSize,
            /// LastBackupProcessedTransferSize and LastAttemptedBackupProcessedTransferSize.
            /// </summary>
            public static FieldProperty LastBackupOriginalTransferSize = new FieldProperty
            {
                Name = "LastBackupOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastBackupOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedBackupOriginalTransferSize = new FieldProperty
            {
                Name = "LastAttemptedBackupOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastBackupProcessedTransferSize = new FieldProperty
            {
                Name = "LastBackupProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastBackupProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedBackupProcessedTransferSize = new FieldProperty
            {
                Name = "LastAttemptedBackupProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Integer, like the other duration columns. This metadata does not fix the unit of the
            /// stored number.
            /// </summary>
            public static FieldProperty LastBackupDuration = new FieldProperty
            {
                Name = "LastBackupDuration",
                FullName = $"{TableName}.{nameof(LastBackupDuration)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedBackupDuration = new FieldProperty
            {
                Name = "LastAttemptedBackupDuration",
                FullName = $"{TableName}.{nameof(LastAttemptedBackupDuration)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Integer despite the name. LastOffsiteCopyInfo and LastSecondOffsiteCopyInfo are
            /// Integer as well.
            /// </summary>
            public static FieldProperty LastBackupInfo = new FieldProperty
            {
                Name = "LastBackupInfo",
                FullName = $"{TableName}.{nameof(LastBackupInfo)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Starts the first offsite-copy group. The second group's job id is declared directly
            /// after it, apart from the rest of its group. That placement affects only
            /// initialization. In Fields, each second-group column follows its first-group
            /// counterpart, e.g. LastOffsiteCopyJobId then LastSecondOffsiteCopyJobId.
            /// </summary>
            public static FieldProperty LastOffsiteCopyJobId = new FieldProperty
            {
                Name = "LastOffsiteCopyJobId",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyJobId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyJobId = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyJobId",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyJobId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyResult = new FieldProperty
            {
                Name = "LastOffsiteCopyResult",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyResult)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastOffsiteCopyTime = new FieldProperty
            {
                Name = "LastOffsiteCopyTime",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedOffsiteCopyTime = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyTime",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyLocation = new FieldProperty
            {
                Name = "LastOffsiteCopyLocation",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyLocation)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyTotalVmSourceSize = new FieldProperty
            {
                Name = "LastOffsiteCopyTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyTotalLatestSize = new FieldProperty
            {
                Name = "LastOffsiteCopyTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedOffsiteCopyLocation = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyLocation",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyLocation)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty NextOffsiteCopyTime = new FieldProperty
            {
                Name = "NextOffsiteCopyTime",
                FullName = $"{TableName}.{nameof(NextOffsiteCopyTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty TotalOffsiteCopySize = new FieldProperty
            {
                Name = "TotalOffsiteCopySize",
                FullName = $"{TableName}.{nameof(TotalOffsiteCopySize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastOffsiteCopyOriginalTransferSize = new FieldProperty
            {
                Name = "LastOffsiteCopyOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedOffsiteCopyOriginalTransferSize = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastOffsiteCopyProcessedTransferSize = new FieldProperty
            {
                Name = "LastOffsiteCopyProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedOffsiteCopyProcessedTransferSize = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastOffsiteCopyDuration = new FieldProperty
            {
                Name = "LastOffsiteCopyDuration",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyDuration)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedOffsiteCopyDuration = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyDuration",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyDuration)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Declared apart from the other first-group size columns, after the durations. In
            /// Fields it sits directly before LastAttemptedSecondOffsiteCopyTotalVmSourceSize.
            /// </summary>
            public static FieldProperty LastAttemptedOffsiteCopyTotalVmSourceSize = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedOffsiteCopyTotalLatestSize = new FieldProperty
            {
                Name = "LastAttemptedOffsiteCopyTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastAttemptedOffsiteCopyTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyInfo = new FieldProperty
            {
                Name = "LastOffsiteCopyInfo",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyInfo)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// The second offsite group largely mirrors the first, with Second inserted after Last,
            /// LastAttempted or Total. For example, LastOffsiteCopyTime becomes
            /// LastSecondOffsiteCopyTime, and TotalOffsiteCopySize becomes
            /// TotalSecondOffsiteCopySize.
            /// </summary>
            public static FieldProperty LastSecondOffsiteCopyResult = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyResult",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyResult)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastSecondOffsiteCopyTime = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyTime",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyTime = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyTime",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyLocation = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyLocation",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyLocation)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyTotalVmSourceSize = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyTotalLatestSize = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyLocation = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyLocation",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyLocation)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty TotalSecondOffsiteCopySize = new FieldProperty
            {
                Name = "TotalSecondOffsiteCopySize",
                FullName = $"{TableName}.{nameof(TotalSecondOffsiteCopySize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastSecondOffsiteCopyOriginalTransferSize = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyOriginalTransferSize = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyOriginalTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyOriginalTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastSecondOffsiteCopyProcessedTransferSize = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyProcessedTransferSize = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyProcessedTransferSize",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyProcessedTransferSize)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastSecondOffsiteCopyDuration = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyDuration",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyDuration)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyDuration = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyDuration",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyDuration)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyTotalVmSourceSize = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyTotalVmSourceSize",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyTotalVmSourceSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedSecondOffsiteCopyTotalLatestSize = new FieldProperty
            {
                Name = "LastAttemptedSecondOffsiteCopyTotalLatestSize",
                FullName = $"{TableName}.{nameof(LastAttemptedSecondOffsiteCopyTotalLatestSize)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyInfo = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyInfo",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyInfo)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// UnconfiguredVirtualMachine and InfrastructureSummary also have a Configured column,
            /// each time Integer. The three FullNames differ only by table prefix, e.g.
            /// "VirtualMachineSummary.Configured" against "InfrastructureSummary.Configured".
            /// </summary>
            public static FieldProperty Configured = new FieldProperty
            {
                Name = "Configured",
                FullName = $"{TableName}.{nameof(Configured)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Shares its Name and Integer type with the MarkedForDeletion column of
            /// UnconfiguredVirtualMachine, as HostRemoved below does.
            /// </summary>
            public static FieldProperty MarkedForDeletion = new FieldProperty
            {
                Name = "MarkedForDeletion",
                FullName = $"{TableName}.{nameof(MarkedForDeletion)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Kept separate from LastBackupResult, so a row records the result and the warning
            /// indication as two independent Integer values. The offsite groups follow the same
            /// split.
            /// </summary>
            public static FieldProperty LastBackupHasWarnings = new FieldProperty
            {
                Name = "LastBackupHasWarnings",
                FullName = $"{TableName}.{nameof(LastBackupHasWarnings)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastOffsiteCopyHasWarnings = new FieldProperty
            {
                Name = "LastOffsiteCopyHasWarnings",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyHasWarnings)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastSecondOffsiteCopyHasWarnings = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyHasWarnings",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyHasWarnings)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty HostRemoved = new FieldProperty
            {
                Name = "HostRemoved",
                FullName = $"{TableName}.{nameof(HostRemoved)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// There is one ScheduleTime column per job kind: backup, first offsite copy, second
            /// offsite copy and, further down, verification. All are Text.
            /// </summary>
            public static FieldProperty LastBackupScheduleTime = new FieldProperty
            {
                Name = "LastBackupScheduleTime",
                FullName = $"{TableName}.{nameof(LastBackupScheduleTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastOffsiteCopyScheduleTime = new FieldProperty
            {
                Name = "LastOffsiteCopyScheduleTime",
                FullName = $"{TableName}.{nameof(LastOffsiteCopyScheduleTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastSecondOffsiteCopyScheduleTime = new FieldProperty
            {
                Name = "LastSecondOffsiteCopyScheduleTime",
                FullName = $"{TableName}.{nameof(LastSecondOffsiteCopyScheduleTime)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// The verification group has job id, result, type, time, schedule time and next time
            /// columns. It has LastAttempted variants only for type and time, and no location, size
            /// or duration columns.
            /// </summary>
            public static FieldProperty LastVerificationJobId = new FieldProperty
            {
                Name = "LastVerificationJobId",
                FullName = $"{TableName}.{nameof(LastVerificationJobId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastVerificationResult = new FieldProperty
            {
                Name = "LastVerificationResult",
                FullName = $"{TableName}.{nameof(LastVerificationResult)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastVerificationType = new FieldProperty
            {
                Name = "LastVerificationType",
                FullName = $"{TableName}.{nameof(LastVerificationType)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastVerificationTime = new FieldProperty
            {
                Name = "LastVerificationTime",
                FullName = $"{TableName}.{nameof(LastVerificationTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastAttemptedVerificationType = new FieldProperty
            {
                Name = "LastAttemptedVerificationType",
                FullName = $"{TableName}.{nameof(LastAttemptedVerificationType)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty LastAttemptedVerificationTime = new FieldProperty
            {
                Name = "LastAttemptedVerificationTime",
                FullName = $"{TableName}.{nameof(LastAttemptedVerificationTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastVerificationScheduleTime = new FieldProperty
            {
                Name = "LastVerificationScheduleTime",
                FullName = $"{TableName}.{nameof(LastVerificationScheduleTime)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty NextVerificationTime = new FieldProperty
            {
                Name = "NextVerificationTime",
                FullName = $"{TableName}.{nameof(NextVerificationTime)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// One Text pool identifier per offsite group. Although both are declared near the end,
            /// in Fields they come right after LastBackupInfo, ahead of every offsite-copy column.
            /// </summary>
            public static FieldProperty FirstOffsiteBackupLocationPoolId = new FieldProperty
            {
                Name = "FirstOffsiteBackupLocationPoolId",
                FullName = $"{TableName}.{nameof(FirstOffsiteBackupLocationPoolId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty SecondOffsiteBackupLocationPoolId = new FieldProperty
            {
                Name = "SecondOffsiteBackupLocationPoolId",
                FullName = $"{TableName}.{nameof(SecondOffsiteBackupLocationPoolId)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Text, like the time columns. It is the last entry in Fields.
            /// </summary>
            public static FieldProperty ImmutableExpiryDate = new FieldProperty
            {
                Name = "ImmutableExpiryDate",
                FullName = $"{TableName}.{nameof(ImmutableExpiryDate)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Must stay below every column it names. Static initializers run top to bottom, so a
            /// column declared after this list would still be null when the list is built, and the
            /// list would hold a null entry. The value is a new List exposed as IEnumerable, and
            /// its order interleaves the first and second offsite columns. The field is not
            /// readonly, so assigning another sequence replaces it for every reader.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                RowId,
                ClusterId,
                HostId,
                HostType,
                HostName,
                HostLabel,
                HostAddress,
                VirtualMachineId,
                VirtualMachineSystemId,
                VirtualMachineType,
                VirtualMachineName,
                LastBackupJobId,
                LastBackupResult,
                LastBackupTime,
                LastAttemptedBackupTime,
                LastBackupLocation,
                LastBackupTotalVmSourceSize,
                LastBackupTotalLatestSize,
                LastAttemptedBackupTotalVmSourceSize,
                LastAttemptedBackupTotalLatestSize,
                LastAttemptedBackupLocation,
                LastBackupIsInterim,
                NextBackupTime,
                TotalBackupSize,
                LastBackupOriginalTransferSize,
                LastAttemptedBackupOriginalTransferSize,
                LastBackupProcessedTransferSize,
                LastAttemptedBackupProcessedTransferSize,
                LastBackupDuration,
                LastAttemptedBackupDuration,
                LastBackupInfo,
                FirstOffsiteBackupLocationPoolId,
                SecondOffsiteBackupLocationPoolId,
                LastOffsiteCopyJobId,
                LastSecondOffsiteCopyJobId,
                LastOffsiteCopyResult,
                LastSecondOffsiteCopyResult,
                LastOffsiteCopyTime,
                LastSecondOffsiteCopyTime,
                LastAttemptedOffsiteCopyTime,
                LastAttemptedSecondOffsiteCopyTime,
                LastOffsiteCopyLocation,
                LastSecondOffsiteCopyLocation,
                LastOffsiteCopyTotalVmSourceSize,
                LastSecondOffsiteCopyTotalVmSourceSize,
                LastOffsiteCopyTotalLatestSize,
                LastSecondOffsiteCopyTotalLatestSize,
                LastAttemptedOffsiteCopyTotalVmSourceSize,
                LastAttemptedSecondOffsiteCopyTotalVmSourceSize,
                LastAttemptedOffsiteCopyTotalLatestSize,
                LastAttemptedSecondOffsiteCopyTotalLatestSize,
                LastAttemptedOffsiteCopyLocation,
                LastAttemptedSecondOffsiteCopyLocation,
                NextOffsiteCopyTime,
                TotalOffsiteCopySize,
                TotalSecondOffsiteCopySize,
                LastOffsiteCopyOriginalTransferSize,
                LastSecondOffsiteCopyOriginalTransferSize,
                LastAttemptedOffsiteCopyOriginalTransferSize,
                LastAttemptedSecondOffsiteCopyOriginalTransferSize,
                LastOffsiteCopyProcessedTransferSize,
                LastSecondOffsiteCopyProcessedTransferSize,
                LastAttemptedOffsiteCopyProcessedTransferSize,
                LastAttemptedSecondOffsiteCopyProcessedTransferSize,
                LastOffsiteCopyDuration,
                LastSecondOffsiteCopyDuration,
                LastAttemptedOffsiteCopyDuration,
                LastAttemptedSecondOffsiteCopyDuration,
                LastOffsiteCopyInfo,
                LastSecondOffsiteCopyInfo,
                Configured,
                MarkedForDeletion,
                LastBackupHasWarnings,
                LastOffsiteCopyHasWarnings,
                LastSecondOffsiteCopyHasWarnings,
                HostRemoved,
                LastBackupScheduleTime,
                LastOffsiteCopyScheduleTime,
                LastSecondOffsiteCopyScheduleTime,
                LastVerificationJobId,
                LastVerificationResult,
                LastVerificationType,
                LastVerificationTime,
                LastAttemptedVerificationType,
                LastAttemptedVerificationTime,
                LastVerificationScheduleTime,
                NextVerificationTime,
                ImmutableExpiryDate,
            };
        }

        /// <summary>
        /// A smaller table without RowId, VirtualMachineId or any job columns. It keeps the host
        /// and machine identity columns plus Configured, MarkedForDeletion and HostRemoved. Its key
        /// is the pair ClusterId and VirtualMachineSystemId rather than a single column.
        /// </summary>
        public static class UnconfiguredVirtualMachine
        {
            /// <summary>
            /// Here the table string matches the class name. The same ordering rule applies, and
            /// every FullName below starts with "UnconfiguredVirtualMachine.".
            /// </summary>
            public static string TableName = "UnconfiguredVirtualMachine";

            /// <summary>
            /// One of two columns in this class flagged both PrimaryKey and NotNull, the other
            /// being VirtualMachineSystemId. Code reading the flags therefore finds a two-column
            /// key here, unlike the one-column keys of VirtualMachineSummary and SchedulePromise.
            /// </summary>
            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = $"{TableName}.{nameof(ClusterId)}",
                FieldType = DataType.Text,
                PrimaryKey = true,
                NotNull = true,
            };

            public static FieldProperty HostId = new FieldProperty
            {
                Name = "HostId",
                FullName = $"{TableName}.{nameof(HostId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostType = new FieldProperty
            {
                Name = "HostType",
                FullName = $"{TableName}.{nameof(HostType)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostName = new FieldProperty
            {
                Name = "HostName",
                FullName = $"{TableName}.{nameof(HostName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostLabel = new FieldProperty
            {
                Name = "HostLabel",
                FullName = $"{TableName}.{nameof(HostLabel)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostAddress = new FieldProperty
            {
                Name = "HostAddress",
                FullName = $"{TableName}.{nameof(HostAddress)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// The second key column. Its FullName,
            /// "UnconfiguredVirtualMachine.VirtualMachineSystemId", keeps it apart from the
            /// unflagged column of the same Name in VirtualMachineSummary.
            /// </summary>
            public static FieldProperty VirtualMachineSystemId = new FieldProperty
            {
                Name = "VirtualMachineSystemId",
                FullName = $"{TableName}.{nameof(VirtualMachineSystemId)}",
                FieldType = DataType.Text,
                PrimaryKey = true,
                NotNull = true,
            };

            public static FieldProperty VirtualMachineType = new FieldProperty
            {
                Name = "VirtualMachineType",
                FullName = $"{TableName}.{nameof(VirtualMachineType)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty VirtualMachineName = new FieldProperty
            {
                Name = "VirtualMachineName",
                FullName = $"{TableName}.{nameof(VirtualMachineName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty Configured = new FieldProperty
            {
                Name = "Configured",
                FullName = $"{TableName}.{nameof(Configured)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty MarkedForDeletion = new FieldProperty
            {
                Name = "MarkedForDeletion",
                FullName = $"{TableName}.{nameof(MarkedForDeletion)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty HostRemoved = new FieldProperty
            {
                Name = "HostRemoved",
                FullName = $"{TableName}.{nameof(HostRemoved)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Twelve entries in declaration order, matching the twelve columns declared above.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ClusterId,
                HostId,
                HostType,
                HostName,
                HostLabel,
                HostAddress,
                VirtualMachineSystemId,
                VirtualMachineType,
                VirtualMachineName,
                Configured,
                MarkedForDeletion,
                HostRemoved,
            };
        }

        /// <summary>
        /// No column in this class is flagged PrimaryKey or NotNull, so nothing in this metadata
        /// marks Id as unique. ClusterId, HostId and Configured reuse Names found in the virtual
        /// machine tables.
        /// </summary>
        public static class InfrastructureSummary
        {
            public static string TableName = "InfrastructureSummary";

            public static FieldProperty Id = new FieldProperty
            {
                Name = "Id",
                FullName = $"{TableName}.{nameof(Id)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty ParentId = new FieldProperty
            {
                Name = "ParentId",
                FullName = $"{TableName}.{nameof(ParentId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty Label = new FieldProperty
            {
                Name = "Label",
                FullName = $"{TableName}.{nameof(Label)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Platform, NodeType and Status are Integer codes, and their values are not described
            /// by this metadata.
            /// </summary>
            public static FieldProperty Platform = new FieldProperty
            {
                Name = "Platform",
                FullName = $"{TableName}.{nameof(Platform)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty NodeType = new FieldProperty
            {
                Name = "NodeType",
                FullName = $"{TableName}.{nameof(NodeType)}",
                FieldType = DataType.Integer,
            };

            public static FieldProperty Status = new FieldProperty
            {
                Name = "Status",
                FullName = $"{TableName}.{nameof(Status)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Text, as is LastUpdated in ActiveInstantBoot. The two FullNames differ only by table
            /// prefix.
            /// </summary>
            public static FieldProperty LastUpdated = new FieldProperty
            {
                Name = "LastUpdated",
                FullName = $"{TableName}.{nameof(LastUpdated)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty ClusterId = new FieldProperty
            {
                Name = "ClusterId",
                FullName = $"{TableName}.{nameof(ClusterId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty MigratedClusterId = new FieldProperty
            {
                Name = "MigratedClusterId",
                FullName = $"{TableName}.{nameof(MigratedClusterId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty HostId = new FieldProperty
            {
                Name = "HostId",
                FullName = $"{TableName}.{nameof(HostId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty Configured = new FieldProperty
            {
                Name = "Configured",
                FullName = $"{TableName}.{nameof(Configured)}",
                FieldType = DataType.Integer,
            };

            /// <summary>
            /// Eleven entries in declaration order.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                ParentId,
                Label,
                Platform,
                NodeType,
                Status,
                LastUpdated,
                ClusterId,
                MigratedClusterId,
                HostId,
                Configured,
            };
        }

        /// <summary>
        /// Apart from Id, the columns fall into Original... and Restored... groups, plus
        /// InstantBootType, ErrorMessages and LastUpdated. Every column here is Text, and none
        /// carries PrimaryKey or NotNull.
        /// </summary>
        public static class ActiveInstantBoot
        {
            public static string TableName = "ActiveInstantBoot";

            public static FieldProperty Id = new FieldProperty
            {
                Name = "Id",
                FullName = $"{TableName}.{nameof(Id)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalClusterId = new FieldProperty
            {
                Name = "OriginalClusterId",
                FullName = $"{TableName}.{nameof(OriginalClusterId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalHostId = new FieldProperty
            {
                Name = "OriginalHostId",
                FullName = $"{TableName}.{nameof(OriginalHostId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalHostName = new FieldProperty
            {
                Name = "OriginalHostName",
                FullName = $"{TableName}.{nameof(OriginalHostName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalHostType = new FieldProperty
            {
                Name = "OriginalHostType",
                FullName = $"{TableName}.{nameof(OriginalHostType)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalHostLabel = new FieldProperty
            {
                Name = "OriginalHostLabel",
                FullName = $"{TableName}.{nameof(OriginalHostLabel)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Spelled with Vm rather than VirtualMachine, as in the other tables. A match by Name
            /// against VirtualMachineSystemId columns elsewhere therefore finds nothing.
            /// </summary>
            public static FieldProperty OriginalVmSystemId = new FieldProperty
            {
                Name = "OriginalVmSystemId",
                FullName = $"{TableName}.{nameof(OriginalVmSystemId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty OriginalVmName = new FieldProperty
            {
                Name = "OriginalVmName",
                FullName = $"{TableName}.{nameof(OriginalVmName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredHostId = new FieldProperty
            {
                Name = "RestoredHostId",
                FullName = $"{TableName}.{nameof(RestoredHostId)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredHostName = new FieldProperty
            {
                Name = "RestoredHostName",
                FullName = $"{TableName}.{nameof(RestoredHostName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredHostAddress = new FieldProperty
            {
                Name = "RestoredHostAddress",
                FullName = $"{TableName}.{nameof(RestoredHostAddress)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredHostAuthToken = new FieldProperty
            {
                Name = "RestoredHostAuthToken",
                FullName = $"{TableName}.{nameof(RestoredHostAuthToken)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredHostOsType = new FieldProperty
            {
                Name = "RestoredHostOsType",
                FullName = $"{TableName}.{nameof(RestoredHostOsType)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredVmName = new FieldProperty
            {
                Name = "RestoredVmName",
                FullName = $"{TableName}.{nameof(RestoredVmName)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredMainRestorePath = new FieldProperty
            {
                Name = "RestoredMainRestorePath",
                FullName = $"{TableName}.{nameof(RestoredMainRestorePath)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredVhdRestorePath = new FieldProperty
            {
                Name = "RestoredVhdRestorePath",
                FullName = $"{TableName}.{nameof(RestoredVhdRestorePath)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty RestoredDatastoreName = new FieldProperty
            {
                Name = "RestoredDatastoreName",
                FullName = $"{TableName}.{nameof(RestoredDatastoreName)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Text here, whereas the type columns of the summary table, VirtualMachineType and
            /// LastVerificationType, are Integer.
            /// </summary>
            public static FieldProperty InstantBootType = new FieldProperty
            {
                Name = "InstantBootType",
                FullName = $"{TableName}.{nameof(InstantBootType)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty ErrorMessages = new FieldProperty
            {
                Name = "ErrorMessages",
                FullName = $"{TableName}.{nameof(ErrorMessages)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty LastUpdated = new FieldProperty
            {
                Name = "LastUpdated",
                FullName = $"{TableName}.{nameof(LastUpdated)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Twenty entries, in the same order as declared.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                Id,
                OriginalClusterId,
                OriginalHostId,
                OriginalHostName,
                OriginalHostType,
                OriginalHostLabel,
                OriginalVmSystemId,
                OriginalVmName,
                RestoredHostId,
                RestoredHostName,
                RestoredHostAddress,
                RestoredHostAuthToken,
                RestoredHostOsType,
                RestoredVmName,
                RestoredMainRestorePath,
                RestoredVhdRestorePath,
                RestoredDatastoreName,
                InstantBootType,
                ErrorMessages,
                LastUpdated,
            };
        }

        /// <summary>
        /// VirtualMachineId is the only key column, followed by two Text promise columns. The key
        /// shares its Name with the key of the VirtualMachineSummary table, so rows of the two
        /// tables can be matched on VirtualMachineId.
        /// </summary>
        public static class SchedulePromise
        {
            public static string TableName = "SchedulePromise";

            /// <summary>
            /// Sets both PrimaryKey and NotNull, like the key columns of
            /// UnconfiguredVirtualMachine. The summary table's key of the same Name sets PrimaryKey
            /// only.
            /// </summary>
            public static FieldProperty VirtualMachineId = new FieldProperty
            {
                Name = "VirtualMachineId",
                FullName = $"{TableName}.{nameof(VirtualMachineId)}",
                PrimaryKey = true,
                FieldType = DataType.Text,
                NotNull = true,
            };

            /// <summary>
            /// Text, like NextBackupTime in the summary table. Nothing in this metadata links the
            /// two columns.
            /// </summary>
            public static FieldProperty NextBackupPromise = new FieldProperty
            {
                Name = "NextBackupPromise",
                FullName = $"{TableName}.{nameof(NextBackupPromise)}",
                FieldType = DataType.Text,
            };

            public static FieldProperty NextOffsiteCopyPromise = new FieldProperty
            {
                Name = "NextOffsiteCopyPromise",
                FullName = $"{TableName}.{nameof(NextOffsiteCopyPromise)}",
                FieldType = DataType.Text,
            };

            /// <summary>
            /// Three entries, with the key column first.
            /// </summary>
            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                VirtualMachineId,
                NextBackupPromise,
                NextOffsiteCopyPromise,
            };
        }

        /// <summary>
        /// Names a view only. Unlike the table classes, it declares no FieldProperty members and no
        /// Fields list.
        /// </summary>
        public static class VirtualMachineSummaryView
        {
            /// <summary>
            /// No FullName in this file uses this value. Changing it affects only code that reads
            /// ViewName directly.
            /// </summary>
            public static string ViewName = "VirtualMachineSummaryView";
        }
    }
}
