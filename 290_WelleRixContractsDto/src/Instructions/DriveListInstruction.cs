/*
 * Carries a host id under the GetDriveList tag. PhysicalServerRetrieveDriveListInstruction sets
 * the same tag without a host.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [Serializable]
    [DataContract]
    public class DriveListInstruction : BaseInstruction
    {
        public DriveListInstruction()
        {
            InstructionType = InstructionType.GetDriveList;
        }

        [DataMember]
        public string HostId { get; set; }
    }
}
