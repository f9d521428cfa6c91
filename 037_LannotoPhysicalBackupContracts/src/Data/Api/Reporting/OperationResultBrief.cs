/*
 * Record of one job operation's outcome: when it ran, its status and type, byte counts, warnings
 * and error details, the realm, machine and backup location involved, and when the next backup is
 * due.
 */
using System;
using System.Collections.Generic;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Reporting
{
    public class OperationResultBrief
    {
        public DateTime VersionTimeStamp { get; set; }

        public DateTime OperationTimeStamp { get; set; }

        public JobStatus Result { get; set; }

        public bool HasWarnings { get; set; }

        public long Duration { get; set; }

        public string DbErrorText { get; set; }

        /// <summary>
        /// Warnings and ErrorDetails are not created by this class, so they are null until a caller
        /// sets them.
        /// </summary>
        public List<string> Warnings { get; set; }

        public JobOperationTypes JobOperationType { get; set; }

        public long OriginalSizeBytes { get; set; }

        public long CompressedBytes { get; set; }

        public List<ErrorDetails> ErrorDetails { get; set; }

        public long ChangedBytes { get; set; }

        public Guid JobId { get; set; }

        public Guid RealmId { get; set; }

        public RestoreTypes RestoreType { get; set; }

        /// <summary>
        /// Nullable, so a result can carry no next backup time.
        /// </summary>
        public DateTime? NextBackupTimeStamp { get; set; }

        public UnavailableReason UnavailableReason { get; set; }

        public string BackupLocationPath { get; set; }

        /// <summary>
        /// The location type is kept as a plain int here, unlike the LocationType enum used by
        /// LocationBrief.
        /// </summary>
        public int BackupLocationType { get; set; }

        public string EncryptionKeyCheck { get; set; }

        public string MachineName { get; set; }
    }
}
