/*
 * Data contract describing one instruction: integer action and sub-action codes, a secondary flag,
 * the target cluster, host and virtual machine identity, nested InstructionParametersBrief
 * settings, and a configured flag with an integer invalid-reason code.
 */
using System.Runtime.Serialization;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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

        /// <summary>
        /// The virtual machine is identified twice, by the system id above and this database id,
        /// and the two are serialized independently.
        /// </summary>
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
