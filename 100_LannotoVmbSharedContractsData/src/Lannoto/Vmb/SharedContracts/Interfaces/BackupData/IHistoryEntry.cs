/*
 * Contract for one backup history entry: its operation, version and end timestamps, the user and
 * VM names, and the BackupFile items it recorded.
 */
using System;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Vmb.SharedContracts.Interfaces.BackupData
{
    public interface IHistoryEntry
    {
        DateTime OperationTimestamp { get; set; }
        DateTime VersionTimestamp { get; set; }
        DateTime EndTime { get; set; }
        string UserDisplayName { get; set; }
        string VirtualMachineName { get; set; }
        IEnumerable<BackupFile> Files { get; set; }     
    }
}
