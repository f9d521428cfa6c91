/*
 * Holds one row of the DataTransfered statistics table, filled by Map.MapDataTransferredRecord;
 * Map.MapDataTransferredValues takes the same eight values when building a row.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    public class DataTransferredRecord
    {
        #region public instance properties (8)

        public string ClusterId { get; set; }

        public long CompressedData { get; set; }

        public long DeduplicatedData { get; set; }

        /// <summary>
        /// Kept as the stored int, not turned into a bool.
        /// </summary>
        public int DedupEnabled { get; set; }

        public JobOperationType OperationType { get; set; }

        public long OriginalData { get; set; }

        public DateTime RecordDateUtc { get; set; }

        public string VirtualMachineSystemId { get; set; }

        #endregion public instance properties
    }
}
