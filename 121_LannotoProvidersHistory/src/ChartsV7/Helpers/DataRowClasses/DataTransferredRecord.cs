using Lannoto.Contracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses
{
    /// <summary>
    /// Holds one row of the data transferred table. It is filled by Map.MapDataTransferredRecord
    /// and written with Map.MapDataTransferredValues. Its sizes are longs, so totals above
    /// Int32.MaxValue fit.
    /// </summary>
    public class DataTransferredRecord
    {
        /// <summary>
        /// Gets or sets the record UTC date.
        /// </summary>
        /// <value>
        /// DateTime UTC
        /// </value>
        public DateTime RecordDateUtc { get; set; }

        /// <summary>
        /// Gets or sets the type of the operation.
        /// </summary>
        /// <value>
        /// The type of the operation.
        /// </value>
        public JobOperationType OperationType { get; set; }

        /// <summary>
        /// Virtual machines cluster unique identifier.
        /// </summary>
        public string ClusterId { get; set; }

        /// <summary>
        /// Gets or sets the VM system unique identifier.
        /// </summary>
        /// <value>
        /// Guid
        /// </value>
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Gets or sets the original data.
        /// </summary>
        /// <value>
        /// The original data.
        /// </value>
        public long OriginalData { get; set; }

        /// <summary>
        /// Gets or sets the compressed data.
        /// </summary>
        /// <value>
        /// The compressed data.
        /// </value>
        public long CompressedData { get; set; }

        /// <summary>
        /// Gets or sets the deduplicated data.
        /// </summary>
        /// <value>
        /// The deduplicated data.
        /// </value>
        public long DeduplicatedData { get; set; }

        /// <summary>
        /// Gets or sets the dedup enabled.
        /// </summary>
        /// <value>
        /// The dedup enabled.
        /// </value>
        public int DedupEnabled { get; set; }

    }
}
