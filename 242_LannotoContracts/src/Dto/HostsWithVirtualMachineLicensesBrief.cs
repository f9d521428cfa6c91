/*
 * Per-host summary that pairs host identity and cluster id with a licence record and the
 * per-virtual-machine licence entries.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class HostsWithVirtualMachineLicensesBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string HostName { get; set; }
        /// <summary>
        /// A plain int, not the HostType enum that InstantBootBrief uses.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public List<VirtualMachineLicenseBrief> VirtualMachineLicenseBrief { get; set; }
        [DataMember]
        public LicenseDetailsBrief License { get; set; }

        /// <summary>
        /// Only the list is created here; License stays null until set.
        /// </summary>
        public HostsWithVirtualMachineLicensesBrief()
        {
            VirtualMachineLicenseBrief = new List<VirtualMachineLicenseBrief>();
        }
    }
}
