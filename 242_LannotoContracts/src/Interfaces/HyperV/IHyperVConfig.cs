/*
 * Describes a Hyper-V virtual machine configuration. Identity, notes, parent, snapshot root,
 * drives and snapshots are read-write. File paths, backup and snapshot drive lists, last power-on
 * time and the merge flag are read-only.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.HyperV;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    public interface IHyperVConfig
    {
        string Guid { get; set; }
        string Name { get; set; }
        string Notes { get; set; }
        string ParentId { get; set; }
        string SnapShotsDataRoot { get; set; }
        List<Drive> Drives { get; set; }
        List<Snapshot> Snapshots { get; set; }
        /// <summary>
        /// This member and the six below have only getters, so callers can read them through this
        /// interface but cannot assign them.
        /// </summary>
        string ConfigFile { get; }
        string VSV { get; }
        string BIN { get; }
        List<Drive> BackupPaths { get; }
        List<Drive> SnapshotDrives { get; }
        DateTime LastPoweredOnDateTime { get; }
        bool DiskMergePending { get; }
    }
}
