using System.Collections.Generic;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.DataStructures;

namespace Lannoto.Contracts.Interfaces.CBT;

/// <summary>
/// The Operations library interface that's exposed to backup agent to manage the cbt provider.
/// </summary>
public interface ICbtChangesetProvider
{
    /// <summary>
    /// Retrieves a cbt file changeset ranges
    /// </summary>
    IEnumerable<LannotoTuple<long, long>> GetRanges(string vmId, string drivePath, string fromChangeSetId, long driveLength, int maxMemory = 67108864 /*Allocates 64MB of memory for cbt mapping between user mode and kernel mode*/);

    /// <summary>
    /// True once the provider has entered a faulted state, in which changesets should not be relied
    /// on.
    /// </summary>
    bool FaultedState { get; }

    /// <summary>
    /// Validates the cbt for the specified drive so that it's safe to do a backup (previousChangesetId is present) or uses changed blocks only backup.
    /// </summary>
    /// <param name="vmId"></param>
    /// <param name="drivePath"></param>
    /// <param name="previousChangesetId"></param>
    /// <param name="lastPoweredOnTime"></param>
    /// <param name="reason"></param>
    /// <returns></returns>
    bool ValidateCbtForDrive(string vmId, string drivePath, string previousChangesetId, System.DateTime lastPoweredOnTime, string uptimeOverrideFile, out ValidationStatus reason);

    /// <summary>
    /// Deletes the CBT changesets and dat files
    /// from the sources of backup
    /// </summary>
    /// <param name="vmId"></param>
    void DeleteOldChangeSets(string vmId);
}
