/*
 * Shapes a storage grid: a row count, the grid's column definitions and per-customer rows.
 * StorageDetailsColumns holds two six-month series of longs, one set of fields named Actual and
 * one named Source.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class StorageDetailsBrief
    {
        [DataMember]
        public int TotalCount { get; set; }
        /// <summary>
        /// Gives how many date columns the grid holds; TotalCount is a separate figure and may
        /// exceed the number of rows in Customers when pages are used.
        /// </summary>
        [DataMember]
        public int NumberOfDateColumns { get; set; }
        [DataMember]
        public List<GridCoulmn> Columns { get; set; }
        [DataMember]
        public List<CustomerStorageDetailsBrief> Customers { get; set; }
    }

    /// <summary>
    /// Not a data contract and has no DataMember fields; each of the twelve properties is a plain
    /// long that defaults to 0.
    /// </summary>
    public class StorageDetailsColumns
    {
        public long LatestMonthActual { get; set; }
        public long SecondLatestMonthActual { get; set; }
        public long ThirdLatestMonthActual { get; set; }
        public long FourthLatestMonthActual { get; set; }
        public long FifthLatestMonthActual { get; set; }
        public long SixthLatestMonthActual { get; set; }

        /// <summary>
        /// Each Source field matches the Actual field of the same position, so the Actual and
        /// Source series run in parallel.
        /// </summary>
        public long LatestMonthSource { get; set; }
        public long SecondLatestMonthSource { get; set; }
        public long ThirdLatestMonthSource { get; set; }
        public long FourthLatestMonthSource { get; set; }
        public long FifthLatestMonthSource { get; set; }
        public long SixthLatestMonthSource { get; set; }
    }
}
