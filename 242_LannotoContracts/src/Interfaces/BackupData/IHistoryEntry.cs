using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.BackupData;

namespace Lannoto.Contracts.Interfaces.BackupData;

/// <summary>
/// This is one backup version of a VM. OperationTimestamp identifies the version, while
/// VersionTimestamp is only what is shown to the user.
/// </summary>
public interface IHistoryEntry
{
    /// <summary>
    /// The timestamp of the backup version
    /// </summary>
    DateTime OperationTimestamp { get; set; }

    /// <summary>
    /// The timestamp that will be displayed to the user for this version. e.g. The timestamp we wish to display the user instead for the operation timestamp.
    /// </summary>
    DateTime VersionTimestamp { get; set; }

    /// <summary>
    /// This is when the operation finished, as distinct from both timestamps above.
    /// </summary>
    DateTime EndTime { get; set; }

    /// <summary>
    /// Just the username who backups up
    /// </summary>
    string UserDisplayName { get; set; }

    /// <summary>
    /// Full VM name (unique)
    /// </summary>
    string VirtualMachineName { get; set; }

    /// <summary>
    /// These are the files that make up this version.
    /// </summary>
    IEnumerable<BackupFile> Files { get; set; }
}
