/*
 * Instruction DTO, tagged PushUpdate by its constructor, that carries three strings: a version, a
 * checksum and a certificate thumbprint, all serialized as data members.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[DataContract, PublicAPI]
    public class PushUpdateInstruction : BaseInstruction
	{
	    public PushUpdateInstruction()
	    {
		    InstructionType = InstructionType.PushUpdate;
	    }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        [DataMember]
        public string CertificateThumbprint { get; set; }
    }
}
