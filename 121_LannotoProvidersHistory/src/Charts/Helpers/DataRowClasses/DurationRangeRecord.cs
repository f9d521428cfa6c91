/*
 * Holds a start and end time for one operation type on a virtual machine in a cluster; its fields
 * match the columns Map.MapDurationRangeValues writes for the DurationRange table.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    internal class DurationRangeRecord
    {
        #region public instance properties (5)

        public string ClusterId { get; set; }

        public DateTime EndTimeUtc { get; set; }

        public JobOperationType OperationType { get; set; }

        public DateTime StartTimeUtc { get; set; }

        public string VirtualMachineSystemId { get; set; }

        #endregion public instance properties
    }
}
