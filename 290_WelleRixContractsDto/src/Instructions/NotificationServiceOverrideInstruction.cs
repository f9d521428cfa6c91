/*
 * Carries one Override flag under the NotificationServiceOverride tag. False is both the default
 * and an explicit value, so the receiver can't tell an unset flag from a false one.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
    public class NotificationServiceOverrideInstruction : BaseInstruction
    {
        public NotificationServiceOverrideInstruction()
        {
            InstructionType = InstructionType.NotificationServiceOverride;
        }

        [DataMember]
        public bool Override { get; set; }
    }
}
