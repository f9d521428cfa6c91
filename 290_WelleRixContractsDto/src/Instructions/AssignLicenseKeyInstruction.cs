/*
 * Serializable instruction DTO asking the given hosts to take a signed license key; the
 * constructor fixes InstructionType to AssignLicenseKey, so receivers can dispatch on that tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace WelleRix.Contracts.Dto.Instructions
{
	[Serializable, DataContract, PublicAPI]
    public class AssignLicenseKeyInstruction : BaseInstruction
    {
        public AssignLicenseKeyInstruction()
        {
            InstructionType = InstructionType.AssignLicenseKey;
        }

        [DataMember]
        public List<string> HostIds { get; set; }

        [DataMember]
        public string SignedLicenseKey { get; set; }
    }
}
