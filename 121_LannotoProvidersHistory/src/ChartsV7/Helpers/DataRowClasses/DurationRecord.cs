using Lannoto.Contracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.ChartsV7.Helpers.DataRowClasses
{
    /// <summary>
    /// Holds one day-row of the Duration table. It has one flag for each hour of the day.
    /// </summary>
    internal class DurationRecord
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
        /// Gets or sets the hours.
        /// </summary>
        /// <value>
        /// The hours.
        /// </value>
        public bool[] Hours { get; set; }

        public DurationRecord()
        {
            // The array is always created with exactly 24 entries, one per hour column, because
            // Map.MapDurationRecord writes indices 0 to 23 without checking the length.
            Hours = new bool[24];
            Hours.Initialize();
        }
    }
}
