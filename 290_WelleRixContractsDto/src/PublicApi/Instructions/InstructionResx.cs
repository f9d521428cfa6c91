/*
 * Three InstructionResx values, numbered implicitly 0 to 2, so reordering the members changes
 * their numbers.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Instructions
{
    using System.Runtime.Serialization;

    public enum InstructionResx
    {
        [EnumMember] BackupOfMultipleVmOnAgent,
        [EnumMember] OffsiteCopyOfMultipleVmOnAgent,
        [EnumMember] RestoreOfMultipleVmOnAgent
    }
}
