/*
 * A record of one job operation: its result, sizes, duration, timestamps, identifiers, backup
 * location and restore target. It has no behaviour, and the constructor leaves every property at
 * its default, so Warnings is null and both GUIDs are Guid.Empty until set.
 */
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class OperationHistory
    {
        public OperationHistory()
        {

        }
        public ResultType ResultType { get; set; }

        public RestoreTypes RestoreType { get; set; }

        public long ChangedBytes { get; set; }

        public string DbErrorText { get; set; }

        public List<string> Warnings { get; set; }

        public DateTime OperationTimeStamp { get; set; }

        public JobOperationTypes JobOperationType { get; set; }

        public long Duration { get; set; }

        public long OriginalSize { get; set; }

        public long CompressedSize { get; set; }

        public Guid JobId { get; set; }

        public Guid RealmId { get; set; }

        public DateTime BackupVersion { get; set; }

        public string BackupLocationPath { get; set; }

        /// <summary>
        /// Fully qualified because Lannoto.WindowsAgent.Contracts.Data is not imported in this
        /// file; it is the same LocationType that BackupLocationTypeBriefMapper maps.
        /// </summary>
        public Lannoto.WindowsAgent.Contracts.Data.LocationType BackupLocationType { get; set; }

        public bool SyncedWithCmc { get; set; }

        public UnavailableReason UnavailableReason { get; set; }

        public string RestorePath { get; set; }

        public string RestoreHost { get; set; }

        public string EncyptionKeyCheck { get; set; }

        public string MachineName { get; set; }
    }
}
