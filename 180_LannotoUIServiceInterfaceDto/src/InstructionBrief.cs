/*
 * An instruction for one virtual machine. It pairs Action and SubAction codes with the same
 * cluster, host and machine identifiers that ClusterVmIdentifierBrief carries. It adds parameters,
 * a configured flag and an invalid reason code.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class InstructionBrief
    {
        [DataMember]
        public int Action { get; set; }

        [DataMember]
        public int SubAction { get; set; }

        [DataMember]
        public bool Secondary { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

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

        /// <summary>
        /// There is no constructor, so this is null until a caller assigns it; read it only after
        /// checking for null.
        /// </summary>
        [DataMember]
        public InstructionParametersBrief InstructionParameters { get; set; }

        [DataMember]
        public bool Configured { get; set; }

        /// <summary>
        /// An int code, not text; it stays zero unless set.
        /// </summary>
        [DataMember]
        public int InvalidReason { get; set; }
    }
}
