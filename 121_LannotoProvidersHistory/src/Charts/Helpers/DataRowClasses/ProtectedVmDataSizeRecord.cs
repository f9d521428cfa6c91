/*
 * Holds one row of the ProtectedVmDataSize table, filled column for column by
 * Map.MapProtectedVmDataSizeRecord; Map.MapProtectedVmDataSizeValues takes the same six values.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    public class ProtectedVmDataSizeRecord
    {
        #region public instance properties (6)

        public string ClusterId { get; set; }

        public int DedupEnabled { get; set; }

        public JobOperationType OperationType { get; set; }

        /// <summary>
        /// Written from the protectedVmDataSize parameter of MapProtectedVmDataSizeValues.
        /// </summary>
        public long ProtectedDataSize { get; set; }

        public DateTime RecordDateUtc { get; set; }

        public string VirtualMachineSystemId { get; set; }

        #endregion public instance properties
    }
}
