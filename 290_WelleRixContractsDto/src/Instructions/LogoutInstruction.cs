/*
 * Sends a Logout tag with four flags and a device id. The flags are independent bools, so any
 * combination can be sent, including all false.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable()]
    [DataContract]
    public class LogoutInstruction : BaseInstruction
    {
        public LogoutInstruction()
            : base()
        {
            InstructionType = InstructionType.Logout;
        }

        [DataMember]
        public bool InvalidJsonWebToken { get; set; }

        [DataMember]
        public bool SessionDestroyed { get; set; }

        [DataMember]
        public bool EmailChanged { get; set; }

        [DataMember]
        public bool PasswordChanged { get; set; }

        [DataMember]
        public string DeviceId { get; set; }
    }
}
