/*
 * Describes one backup history entry with three separate timestamps, the user and virtual machine
 * names, and the backup files it covers.
 */
using Lannoto.Contracts.Data.BackupData;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.BackupData
{
    public interface IHistoryEntry
    {
        DateTime OperationTimestamp { get; set; }

        DateTime VersionTimestamp { get; set; }

        DateTime EndTime { get; set; }

        string UserDisplayName { get; set; }

        string VirtualMachineName { get; set; }

        /// <summary>
        /// Files is typed as a plain enumerable of BackupFile, so callers can only iterate it.
        /// </summary>
        IEnumerable<BackupFile> Files { get; set; }
    }
}
