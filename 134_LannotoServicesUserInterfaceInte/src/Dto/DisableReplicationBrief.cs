/*
 * Lists the virtual machines whose replication is to be disabled, with a single CDP option that
 * covers the whole list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class DisableReplicationBrief
    {
        [DataMember]
        public List<VirtualMachineBrief> Vms { get; set; }

        [DataMember]
        public Contracts.Data.Replication.DisableReplicationCdpOption DisableReplicationCdpOption { get; set; }
    }
}
