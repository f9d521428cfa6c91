using Lannoto.Contracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses
{
    /// <summary>
    /// Holds one operation's start and end time for one VM in one cluster. It is filled by
    /// Map.MapDurationRangeRecord and written with Map.MapDurationRangeValues.
    /// </summary>
    internal class DurationRangeRecord
    {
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
        /// Gets or sets the start time UTC.
        /// </summary>
        /// <value>
        /// The start time UTC.
        /// </value>
        public DateTime StartTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the end time UTC.
        /// </summary>
        /// <value>
        /// The end time UTC.
        /// </value>
        public DateTime EndTimeUtc { get; set; }
    }
}
