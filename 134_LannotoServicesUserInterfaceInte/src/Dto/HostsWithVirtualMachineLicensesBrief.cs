/*
 * Serializable data contract describing one host with its name, integer type code, label, cluster
 * and virtual machine count, a list of per-machine license briefs and a license brief of its own.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class HostsWithVirtualMachineLicensesBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// The count is set independently of the list below, so nothing here keeps the two in
        /// agreement.
        /// </summary>
        [DataMember]
        public int VirtualMachineCount { get; set; }

        [DataMember]
        public List<VirtualMachineLicenseBrief> VirtualMachineLicenseBrief { get; set; }

        [DataMember]
        public LicenseDetailsBrief License { get; set; }
    }
}
