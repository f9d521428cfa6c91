/*
 * Describes license state for one host: its id and label, the virtual machine ids involved, an int
 * severity code, summary text and a nested LicenseDetailsBrief with the full license fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class LicenseOverviewDetailBrief
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public List<string> VirtualMachineIds { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public int LicenseSeverity { get; set; }

        [DataMember]
        public LicenseDetailsBrief LicenseDetails { get; set; }

        [DataMember]
        public string LicenseOverview { get; set; }
    }
}
