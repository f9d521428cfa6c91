/*
 * Wraps a PhysicalServerRetrieveRestorableVersionsDetails object under the
 * RetrieveRestorableVersions tag. The member is serialized under the property name
 * RestorableVersionDetails.
 */
using System.Runtime.Serialization;

using WelleRix.Contracts.Dto.PhysicalServerSdk;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    public class PhysicalServerRetrieveRestorableVersionsInstruction: BaseInstruction
    {
        public PhysicalServerRetrieveRestorableVersionsInstruction()
        {
            InstructionType = InstructionType.RetrieveRestorableVersions;
        }

        [DataMember]
        public PhysicalServerRetrieveRestorableVersionsDetails RestorableVersionDetails { get; set; }
    }
}
