/*
 * Declares the job archive schema: the ArchivedJob and ArchivedJobFile tables and the
 * SourceBackupLocationTimeStartedView view. Each is a nested static class of FieldProperty
 * definitions whose names come from nameof. Unlike the error schema, every field here has a
 * FullName qualified with its table or view name, and the types use the String and Int members of
 * DataType. The two tables expose Fields lists in declaration order, while the view exposes only
 * its name and columns.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Database;

namespace Lannoto.Providers.History.Cache.Jobs
{
    /// <summary>
    /// This Schema is a plain static class in the Jobs namespace, a separate type from the partial
    /// Schema under Errors despite the shared name.
    /// </summary>
    public static class Schema
    {
        public static class ArchivedJob
        {
            /// <summary>
            /// Static initializers run in textual order, so TableName must precede the fields whose
            /// FullName interpolates it; otherwise each FullName would begin with a bare dot.
            /// </summary>
            public static string TableName = nameof(ArchivedJob);

            /// <summary>
            /// No ArchivedJob field sets PrimaryKey, so this schema marks no key for the table.
            /// </summary>
            public static FieldProperty JobId = new FieldProperty
            {
                Name = nameof(JobId), 
                FullName = $"{TableName}.{nameof(JobId)}", 
                FieldType = DataType.String
            };

            public static FieldProperty JobResult = new FieldProperty
            {
                Name = nameof(JobResult),
                FullName = $"{TableName}.{nameof(JobResult)}",
                FieldType = DataType.Int
            };

            public static FieldProperty RawJob = new FieldProperty
            {
                Name = nameof(RawJob), 
                FullName = $"{TableName}.{nameof(RawJob)}", 
                FieldType = DataType.String
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                JobId,
                JobResult,
                RawJob
            };
        }

        public static class ArchivedJobFile
        {
            public static string TableName = nameof(ArchivedJobFile);

            /// <summary>
            /// ArchivedJobFileId is the primary key of ArchivedJobFile.
            /// </summary>
            public static FieldProperty ArchivedJobFileId = new FieldProperty
            {
                Name = nameof(ArchivedJobFileId), 
                FullName = $"{TableName}.{nameof(ArchivedJobFileId)}",
                FieldType = DataType.String,
                PrimaryKey = true
            };

            /// <summary>
            /// ArchivedJobFk is a String column; nothing in this schema declares a constraint tying
            /// it to ArchivedJob.
            /// </summary>
            public static FieldProperty ArchivedJobFk = new FieldProperty
            {
                Name = nameof(ArchivedJobFk), 
                FullName = $"{TableName}.{nameof(ArchivedJobFk)}",
                FieldType = DataType.String
            };

            public static FieldProperty SourceFilePath = new FieldProperty
            {
                Name = nameof(SourceFilePath), 
                FullName = $"{TableName}.{nameof(SourceFilePath)}",
                FieldType = DataType.String
            };

            public static FieldProperty DestinationFilePath = new FieldProperty
            {
                Name = nameof(DestinationFilePath), 
                FullName = $"{TableName}.{nameof(DestinationFilePath)}",
                FieldType = DataType.String
            };

            /// <summary>
            /// ActionCode is an Int column, and this schema defines no set of values for it.
            /// </summary>
            public static FieldProperty ActionCode = new FieldProperty
            {
                Name = nameof(ActionCode), 
                FullName = $"{TableName}.{nameof(ActionCode)}",
                FieldType = DataType.Int
            };

            public static IEnumerable<FieldProperty> Fields = new List<FieldProperty>
            {
                ArchivedJobFileId,
                ArchivedJobFk,
                SourceFilePath,
                DestinationFilePath,
                ActionCode
            };
        }

        /// <summary>
        /// The view has no Fields list, so its columns are reached only through their own static
        /// members, each qualified with ViewName.
        /// </summary>
        public static class SourceBackupLocationTimeStartedView
        {
            public static string ViewName = nameof(SourceBackupLocationTimeStartedView);

            public static FieldProperty ClusterId = new FieldProperty 
            {
                Name = nameof(ClusterId),
                FullName = $"{ViewName}.{nameof(ClusterId)}",
                FieldType = DataType.String
            };

            public static FieldProperty SourceBackupLocationId = new FieldProperty 
            {
                Name = nameof(SourceBackupLocationId),
                FullName = $"{ViewName}.{nameof(SourceBackupLocationId)}",
                FieldType = DataType.String
            };

            public static FieldProperty SourceVirtualMachineSystemId = new FieldProperty 
            {
                Name = nameof(SourceVirtualMachineSystemId),
                FullName = $"{ViewName}.{nameof(SourceVirtualMachineSystemId)}",
                FieldType = DataType.String
            };

            /// <summary>
            /// TimeStarted is typed String, so this schema declares no date type for it.
            /// </summary>
            public static FieldProperty TimeStarted = new FieldProperty 
            {
                Name = nameof(TimeStarted),
                FullName = $"{ViewName}.{nameof(TimeStarted)}",
                FieldType = DataType.String
            };
        }
    }
}
