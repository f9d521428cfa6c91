/*
 * Records of finished job operations, with a page wrapper that carries a list of entries plus a
 * separate total count.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.Store.Contracts;
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class OperationHistoryPaged
    {
        /// <summary>
        /// The list starts empty; TotalEntries is set on its own and need not match the list's
        /// Count.
        /// </summary>
        public OperationHistoryPaged()
        {
            OperationHistoryList = new List<OperationHistory>();
        }
        public List<OperationHistory> OperationHistoryList { get; set; }

        public int TotalEntries { get; set; }
    }

    /// <summary>
    /// One row of operation history: outcome, sizes, timing, identities, restore target and reset
    /// details for a job identified by JobId.
    /// </summary>
    public class OperationHistory
    {
        public ResultType ResultType { get; set; }

        public RestoreTypes RestoreType { get; set; }

        public long ChangedBytes { get; set; }

        public string EntityId { get; set; }

        public string EndpointId { get; set; }

        public string DbErrorText { get; set; }

        public string GroupLabel { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Not initialized, so it is null unless a caller assigns a list.
        /// </summary>
        public List<string> Warnings { get; set; }

        public DateTime OperationTimeStamp { get; set; }

        public JobOperationTypes JobOperationType { get; set; }

        public long Duration { get; set; }

        public long OriginalSize { get; set; }

        public long CompressedSize { get; set; }

        public Guid JobId { get; set; }

        public Guid RealmId { get; set; }

        public DateTime BackupVersion { get; set; }

        public string BackupLocation { get; set; }

        public bool Synced { get; set; }

        public bool Scheduled { get; set; }

        public UnavailableReason UnavailableReason { get; set; }

        public string RestorePath { get; set; }

        public string RestoreHost { get; set; }

        public string KCV { get; set; }

        public bool StartFromScratchRequired { get; set; }

        public ResetCorruptionDetail ResetDetails { get; set; }
    }
}
