/*
 * Shapes a usage grid of row count, date column count, columns and MSP customer rows.
 * UsageDetailsColumns, which OverallUsageStatistics extends, holds four monthly counts plus an
 * aggregate, each with a per-agent-type map.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageDetailsBrief
    {
        [DataMember]
        public int TotalCount { get; set; }
        /// <summary>
        /// Gives how many date columns the grid shows; TotalCount counts all matching rows, which
        /// may exceed this page's Entity list.
        /// </summary>
        [DataMember]
        public int NumberOfDateColumns { get; set; }
        [DataMember]
        public List<GridCoulmn> Columns { get; set; }
        [DataMember]
        public List<MspCustomerBrief> Entity { get; set; }
    }

    /// <summary>
    /// Not a data contract; each int field defaults to 0 and each dictionary to null until it is
    /// assigned.
    /// </summary>
    public class UsageDetailsColumns
    {
        public int LatestMonth { get; set; }
        public int SecondLatestMonth { get; set; }
        public int ThirdLatestMonth { get; set; }
        public int FourthLatestMonth { get; set; }
        /// <summary>
        /// Named apart from the four monthly fields, so it holds one combined figure rather than a
        /// fifth single month.
        /// </summary>
        public int RemainingAggregate { get; set; }

        /// <summary>
        /// Keyed by an int agent type code; each map belongs to the int field of the same name.
        /// </summary>
        public Dictionary<int, int> LatestMonthByAgentType { get; set; }
        public Dictionary<int, int> SecondLatestMonthByAgentType { get; set; }
        public Dictionary<int, int> ThirdLatestMonthByAgentType { get; set; }
        public Dictionary<int, int> FourthLatestMonthByAgentType { get; set; }
        public Dictionary<int, int> RemainingAggregateByAgentType { get; set; }
    }
}
