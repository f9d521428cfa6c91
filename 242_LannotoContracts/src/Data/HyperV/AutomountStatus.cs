/*
 * Data contract enum of automount states with fixed values 0 to 5. Enabled carries no [EnumMember]
 * and shares value 4 with On.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HyperV
{
    [DataContract]
    public enum AutomountStatus
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        KeyDoesNotExist = 1,
        [EnumMember]
        ValueDoesNotExist = 2,
        [EnumMember]
        ValueIsZero = 3,
        [EnumMember]
        On = 4,
        [EnumMember]
        Error = 5,
        // The backup agent's (259) name for automount switched on.
        Enabled = On,
    }
}
