/*
 * Data-contract enum of what started a CDP backup; ManualAndDeployment is fixed at 5, the value
 * right after Special (4).
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Cdp
{
    [DataContract]
    public enum CdpBackupTriggerType
    {
        [EnumMember]
        Scheduled,
        [EnumMember]
        Cdp,
        [EnumMember]
        Manual,
        [EnumMember]
        Unknown,
        [EnumMember]
        Special,
        // Appended for the engine (221), which names them.
        [EnumMember] ManualAndDeployment = 5
    }
}
