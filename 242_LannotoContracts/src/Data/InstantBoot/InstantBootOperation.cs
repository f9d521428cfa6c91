/*
 * Describes one instant boot request: its session id, its boot parameters, and the original host
 * and virtual machine. All four members are serialized, and none gets a default, so each starts
 * null.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstantBootOperation
    {
        [DataMember]
        public string InstantBootSessionId { get; set; }

        [DataMember]
        public InstantBootParameters InstantBootParameters { get; set; }

        [DataMember]
        public HostBase OriginalHost { get; set; }

        [DataMember]
        public VirtualMachineBase OriginalVirtualMachine { get; set; }
    }
}
