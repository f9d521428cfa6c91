/*
 * Carries the id of a job to abort as a data-contract instruction.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Instructions
{
    [DataContract]
    [System.Serializable]
    public class AbortJobInstruction : BaseInstruction
    {
        [DataMember]
        public string JobId { get; set; }
    }
}
