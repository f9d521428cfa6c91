using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;

namespace Lannoto.Providers.History.Charts.Helpers.DataRowClasses
{
    /// <summary>
    /// Records, per day and per VM, which hours had activity.
    /// </summary>
    internal class DurationRecord
    {
        #region public instance properties (5)

        public string ClusterId { get; set; }

        public bool[] Hours { get; set; }

        public JobOperationType OperationType { get; set; }

        public DateTime RecordDateUtc { get; set; }

        public string VirtualMachineSystemId { get; set; }

        #endregion public instance properties

        #region public instance constructors

        /// <summary>
        /// A new record starts with all 24 hours unmarked.
        /// </summary>
        public DurationRecord()
        {
            // Hours is array of 24 boolean values to mark hours during which backups or
            // replications are taking place.
            Hours = new bool[24];
            // The new array already holds false, so this call changes nothing for bool.
            Hours.Initialize();
        }

        #endregion public instance constructors
    }
}
