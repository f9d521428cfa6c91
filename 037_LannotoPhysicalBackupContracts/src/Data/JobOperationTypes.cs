/*
 * Bit flags for job kinds; each member is a distinct power of two, so they combine, e.g. Backup |
 * Restore = 3.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data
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
        SetJobScripts = 512,
        ValidationScript = 1024,
        NodeDiscovery = 2048,
        FetchChainSizeEstimations = 4096,
        /// <summary>
        /// ~None sets every bit (-1), so All covers each defined flag.
        /// </summary>
        All = ~None
    }
}
