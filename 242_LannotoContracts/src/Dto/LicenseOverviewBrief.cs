/*
 * Summarizes license state with a show flag, an int severity code, summary text and a list of
 * per-host details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class LicenseOverviewBrief
    {
        [DataMember]
        public bool Show { get; set; }

        [DataMember]
        public int SummarySeverity { get; set; }

        [DataMember]
        public string LicenseOverview { get; set; }

        [DataMember]
        public List<LicenseOverviewDetailBrief> LicenseOverviewDetails { get; set; }

        public LicenseOverviewBrief()
        {
            // Starts the detail list empty rather than null, so code building an overview with new
            // can add entries without a null check.
            LicenseOverviewDetails = new List<LicenseOverviewDetailBrief>();
        }
    }
}
