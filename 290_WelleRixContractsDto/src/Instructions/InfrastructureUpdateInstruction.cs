/*
 * Carries a Reset flag under the InfrastructureUpdate tag. The explicit base() call just runs the
 * base constructor, which generates the salt.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
	public class InfrastructureUpdateInstruction : BaseInstruction
	{
        public InfrastructureUpdateInstruction()
            : base()
		{
			InstructionType = InstructionType.InfrastructureUpdate;
		}

        [DataMember]
        public bool Reset { get; set; }
	}
}
