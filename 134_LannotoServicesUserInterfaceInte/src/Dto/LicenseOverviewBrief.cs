using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    /// <summary>
    /// License status summary for the whole display, with one detail entry per host.
    /// </summary>
    [DataContract]
    public class LicenseOverviewBrief
    {
        /// <summary>
        /// Flag to indicate whether to show or not.
        /// </summary>
        [DataMember]
        public bool Show { get; set; }

        /// <summary>
        /// the "server severity" of the overall summary
        /// </summary>
        [DataMember]
        public int SummarySeverity { get; set; }

        [DataMember]
        public string LicenseOverview { get; set; }

        /// <summary>
        /// Null and empty lists are both valid on the wire.
        /// </summary>
        [DataMember]
        public List<LicenseOverviewDetailBrief> LicenseOverviewDetails { get; set; }
    }

    /// <summary>
    /// License status of a single host. VirtualMachineIds lists the machines the status applies to.
    /// </summary>
    [DataContract]
    public class LicenseOverviewDetailBrief
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public List<string> VirtualMachineIds { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// the server severity
        /// </summary>
        [DataMember]
        public int LicenseSeverity { get; set; }

        /// <summary>
        /// the details of the license status
        /// </summary>
        [DataMember]
        public LicenseDetailsBrief LicenseDetails { get; set; }

        /// <summary>
        /// the message describing the license status
        /// </summary>
        [DataMember]
        public string LicenseOverview { get; set; }
    }
}
