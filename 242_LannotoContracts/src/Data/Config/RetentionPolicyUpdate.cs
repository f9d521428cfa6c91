using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Cdp;


namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Applies one set of retention and GFS values to every VM whose database ID is in
    /// VirtualMachineDbIds. The list has no default, so it is null unless the sender fills it.
    /// </summary>
    [DataContract]
    public class RetentionPolicyUpdate
    {
        [DataMember]
        public List<string> VirtualMachineDbIds { get; set; }
        
        [DataMember]
        public int RetentionDays { get; set; }
        
        /// <summary>
        /// This is currently unused. We threw it in as a fallback for 6.x
        /// if we ever decide to go down that route.
        /// </summary>
        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        [DataMember]
        public GfsArchivalPolicy GfsArchivalPolicy { get; set; }

        /// <summary>
        /// Retention for GFS weekly.
        /// </summary>
        [DataMember]
        public int GfsArchiveWeekly { get; set; }

        /// <summary>
        /// Retention for GFS monthly.
        /// </summary>
        [DataMember]
        public int GfsArchiveMonthly { get; set; }

        /// <summary>
        /// Retention for GFS yearly.
        /// </summary>
        [DataMember]
        public int GfsArchiveYearly { get; set; }
    }
}
