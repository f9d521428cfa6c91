/*
 * Declares changed-block tracking calls: record a snapshot pair for a volume and cluster,
 * calculate a file's changes between two snapshot sets against a previous file id, and read a file
 * system id or attributes. Every call except GetFileAttributes takes a logger.
 */
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.IO;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface ICbtProvider
    {
        void AddSnapshot(string fromSnapshotSetId, DateTime? fromSnapshotTimestamp, string toSnapshotSetId, DateTime toSnapshotTimestamp, string fromSnapshotGuid, string toSnapshotGuid, string volumeId, string clusterId, ILogProvider logger);

        CbtChangesResult CalculateCbtChanges(string fromSnapshotSetId, string toSnapshotSetId, string fromSnapshotVolumeId, string toSnapshotVolumeId, string vssFilePath, string previousFileId, ILogProvider logger);

        string GetFileSystemId(string vssFilePath, ILogProvider logger);

        FileAttributes GetFileAttributes(string currentVssFilePath);
    }
}
