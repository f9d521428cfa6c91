/*
 * Carries a Cipher string and a list of host ids. Unlike most instructions here, its constructor
 * sets no tag, so InstructionType keeps the enum's default value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
    public class HostAgentUpgradeInstruction : BaseInstruction
    {
        public HostAgentUpgradeInstruction()
            : base()
        {
        }

        [DataMember]
        public string Cipher { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }
    }
}
