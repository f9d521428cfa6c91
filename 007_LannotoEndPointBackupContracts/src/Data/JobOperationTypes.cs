/*
 * Flags enum with one bit per operation, so values combine; for example, Backup | Restore is three
 * and tests true for both flags.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    [Flags]
    public enum JobOperationTypes
    {
        None = 0,
        Backup = 1,
        Restore = 2,
        Retention = 4,
        GenerateErrorReport = 8,
        UploadErrorReport = 16,
        OffsiteCopy = 32,
        OffsiteRestore = 64,
        WeeklyReport = 128,
        SubscriptionJob = 256,
        Verify = 512,
        /// <summary>
        /// An alias of Backup, value one, not a new bit.
        /// </summary>
        backup = Backup
    }
}
