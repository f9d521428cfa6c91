/*
 * One job instruction: a JobOperationType plus an integer sub-action, the cluster, host and
 * virtual machine it targets, and its parameters. It also records whether it is configured, with
 * an integer invalid-reason code.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class InstructionBrief
    {
        [DataMember]
        public JobOperationType Action { get; set; }
        [DataMember]
        public int SubAction { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        /// <summary>
        /// An int here, where InstantBootBrief uses the HostType enum, so moving values between
        /// them needs a cast.
        /// </summary>
        [DataMember]
        public int HostType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public InstructionParametersBrief InstructionParameters { get; set; }
        [DataMember]
        public bool Configured { get; set; }
        [DataMember]
        public int InvalidReason { get; set; }
    }
}
