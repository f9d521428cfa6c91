/*
 * Defines two month-stamped usage records for billing. OverallUsageStatistics extends
 * UsageDetailsColumns with a running total, per-agent-type counts and a Month/Year pair. SetLabel
 * turns that pair into a display label. OverallUsageStatisticsBrief is a tree: each node holds one
 * entity's total for a service, tier and month, and its UsageBreakDown holds child nodes of the
 * same type.
 */
using System;
using System.Runtime.Serialization;
using System.Globalization;

using WelleRix.Contracts.Dto.Enums.Common;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class OverallUsageStatistics : UsageDetailsColumns
    {
        [DataMember(EmitDefaultValue = false)]
        public string Id { get; set; }
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }
        [DataMember]
        public int Total { get; set; }
        /// <summary>
        /// Keyed by an int agent type code with a count as the value; nothing here ties these
        /// counts to Total.
        /// </summary>
        [DataMember]
        public Dictionary<int, int> TotalByAgentType { get; set; }
        [DataMember]
        public int TrialBackups { get; set; }
        /// <summary>
        /// With EmitDefaultValue false, a Month of 0 is left out of the serialized output rather
        /// than written as zero; Id, Name, Label and Year follow the same rule for null or 0.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int Month { get; set; }
        /// <summary>
        /// Only SetLabel assigns this, so Label stays null until SetLabel is called after Month and
        /// Year are set.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Label { get; private set; }
        [DataMember(EmitDefaultValue = false)]
        public int Year { get; set; }

        /// <summary>
        /// GetAbbreviatedMonthName accepts only 1 to 13 and throws ArgumentOutOfRangeException
        /// otherwise, so an unset Month of 0 fails here; for example, Month 3 under en-US gives
        /// "Mar", a space, then Year.
        /// </summary>
        public void SetLabel(CultureInfo culture)
        {
            this.Label = $"{culture.DateTimeFormat.GetAbbreviatedMonthName(this.Month)} {this.Year}";
        }
    }

    [Serializable]
    [DataContract]
    public class OverallUsageStatisticsBrief
    {
        /// <summary>
        /// The constructor starts the child list empty, but DataContractSerializer does not run
        /// constructors, so after deserialization UsageBreakDown can be null.
        /// </summary>
        public OverallUsageStatisticsBrief() 
        { 
            this.UsageBreakDown = new List<OverallUsageStatisticsBrief>();
        }
        [DataMember]
        public string ParentEntityId { get; set; }
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string EntityTypeCode { get; set; }
        [DataMember]
        public string EntityName { get; set; }
        [DataMember]
        public SubscriptionService ServiceType { get; set; }
        [DataMember]
        public int Total { get; set; }
        [DataMember]
        public int Month { get; set; }
        [DataMember]
        public int Year { get; set; }
        [DataMember]
        public SubscriptionTier SubscriptionTier { get; set; }
        [DataMember]
        public List<OverallUsageStatisticsBrief> UsageBreakDown { get; set; }
    }
}
