/*
 * Holds one row of the ChartsJobHistory table as Map.MapChartsJobHistoryRecord reads it back, with
 * the stored integer columns turned back into enums, a bool and an unsigned flags value.
 */
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    public class ChartsJobHistoryRecord
    {
        #region public instance properties (11)

        public string VirtualMachineDbId { get; set; }

        public string JobId { get; set; }

        public JobOperationType OperationType { get; set; }

        public JobSubOperationType SubOperationType { get; set; }

        public bool HasWarnings { get; set; }

        public Vmb.SharedContracts.Data.Controllers.BaseResult JobResult { get; set; }

        /// <summary>
        /// Parsed from the stored whole-second UTC string, or DateTime.MinValue when that column is
        /// null.
        /// </summary>
        public DateTime TimeStartedUtc { get; set; }

        public string TimeStartedTz { get; set; }

        public int TimeStartedOffset { get; set; }

        public long TotalDuration { get; set; }

        public uint ReplicationFlags { get; set; }

        #endregion public instance properties
    }
}
