/*
 * Converts sandbox restore records in both directions between in-memory objects and the form the
 * database layer uses. The two Values methods build column-name-to-value dictionaries for insert
 * and update queries. The two row methods rebuild objects from query result rows. Every column
 * name comes from Schema, and timestamps are written and parsed with one shared invariant-culture
 * pattern, so the write side and the read side have to be changed together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Database;

namespace Lannoto.Providers.History.SandboxRestore.Helpers
{
    /// <summary>
    /// Holds no state, so its methods can be called from any provider method in any order.
    /// </summary>
    public static class Map
    {
        /// <summary>
        /// Builds the values for one file row. The parent key comes from the argument, not from the
        /// file object, so the caller decides which parent the file is linked to and must have that
        /// ID assigned before calling.
        /// </summary>
        public static Dictionary<string, object> SuccessfulSandboxRestoreFileValues(SuccessfulSandboxRestoreFile successfulSandboxRestoreFile, string successfulSandboxRestoreFk)
        {
            var values = new Dictionary<string, object>
            {
                { Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFileId.Name, successfulSandboxRestoreFile.ID },
                { Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFk.Name, successfulSandboxRestoreFk },
                { Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFilePath.Name, successfulSandboxRestoreFile.FilePath }
            };

            return values;
        }

        /// <summary>
        /// Formats both timestamps with hyphens in the time part as well as the date, so a time of
        /// 14:05:09 is stored as 14-05-09, and anything below a whole second is dropped. Deleted is
        /// passed as a bool here, but SuccessfulSandboxRestore reads it back as an int.
        /// </summary>
        public static Dictionary<string, object> SuccessfulSandboxRestoreValues(SuccessfulSandboxRestore successfulSandboxRestore)
        {
            var values = new Dictionary<string, object>
            {
                { Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name, successfulSandboxRestore.ID },
                { Schema.SuccessfulSandboxRestore.RestoreToHostId.Name, successfulSandboxRestore.RestoreToHostId },
                { Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAddress.Name, successfulSandboxRestore.RestoreToUnconfiguredHostAddress },
                { Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAuthToken.Name, successfulSandboxRestore.RestoreToUnconfiguredHostAuthToken },
                { Schema.SuccessfulSandboxRestore.Deleted.Name, successfulSandboxRestore.Deleted },
                { Schema.SuccessfulSandboxRestore.DeleteAt.Name, successfulSandboxRestore.DeleteAt.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) },
                { Schema.SuccessfulSandboxRestore.SandboxRestoreTime.Name, successfulSandboxRestore.SandboxRestoreTime.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture) },
                { Schema.SuccessfulSandboxRestore.RestoredVirtualMachineSystemId.Name, successfulSandboxRestore.RestoredVirtualMachineSystemId },
                { Schema.SuccessfulSandboxRestore.RestoredVirtualMachineName.Name, successfulSandboxRestore.RestoredVirtualMachineName }
            };

            return values;
        }

        /// <summary>
        /// Does the reverse of SuccessfulSandboxRestoreValues. Each timestamp is read as a string
        /// and parsed with the same pattern, so text in any other form makes ParseExact throw a
        /// FormatException. Deleted goes through Convert.ToBoolean, so 0 gives false and any
        /// nonzero value, such as 1, gives true. Files is not filled here.
        /// </summary>
        public static SuccessfulSandboxRestore SuccessfulSandboxRestore(DataRow row, IDatabase database)
        {
            return new SuccessfulSandboxRestore
            {
                ID = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.SuccessfulSandboxRestoreId.Name),
                SandboxRestoreTime = DateTime.ParseExact(database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.SandboxRestoreTime.Name), "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture),
                Deleted = Convert.ToBoolean(database.ParseDataRowMember<int>(row, Schema.SuccessfulSandboxRestore.Deleted.Name)),
                DeleteAt = DateTime.ParseExact(database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.DeleteAt.Name), "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture),
                RestoreToHostId = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.RestoreToHostId.Name),
                RestoreToUnconfiguredHostAddress = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAddress.Name),
                RestoreToUnconfiguredHostAuthToken = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.RestoreToUnconfiguredHostAuthToken.Name),
                RestoredVirtualMachineName = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.RestoredVirtualMachineName.Name),
                RestoredVirtualMachineSystemId = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestore.RestoredVirtualMachineSystemId.Name)
            };
        }

        /// <summary>
        /// Maps only the ID and the path. The foreign key column is not copied back onto the file,
        /// because the provider queries file rows by that key and already holds the parent.
        /// </summary>
        public static SuccessfulSandboxRestoreFile SuccessfulSandboxRestoreFile(DataRow row, IDatabase database)
        {
            return new SuccessfulSandboxRestoreFile
            {
                ID = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFileId.Name),
                FilePath = database.ParseDataRowMember<string>(row, Schema.SuccessfulSandboxRestoreFiles.SuccessfulSandboxRestoreFilePath.Name)
            };
        }
    }
}
