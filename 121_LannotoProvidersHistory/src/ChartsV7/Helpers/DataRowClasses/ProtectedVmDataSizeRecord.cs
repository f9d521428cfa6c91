using Lannoto.Contracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses
{
    /// <summary>
    /// Holds one row of the protected VM data size table. It is filled by
    /// Map.MapProtectedVmDataSizeRecord and written with Map.MapProtectedVmDataSizeValues.
    /// </summary>
    public class ProtectedVmDataSizeRecord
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
        /// Gets or sets the size of the protected ddata.
        /// </summary>
        /// <value>
        /// The size of the protected ddata.
        /// </value>
        public long ProtectedDataSize { get; set; }

        /// <summary>
        /// Gets or sets the dedup enabled.
        /// </summary>
        /// <value>
        /// The dedup enabled.
        /// </value>
        public int DedupEnabled { get; set; }
    }
}
