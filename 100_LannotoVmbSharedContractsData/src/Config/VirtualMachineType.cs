using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// One member, so every value read is 0 unless a new type is added.
    /// </summary>
    [DataContract]
    public enum VirtualMachineType
    {
        [EnumMember]
        StandardVirtualMachine,
        // Appended for the engine (221), which names them.
        [EnumMember] None = 1
    }
}
