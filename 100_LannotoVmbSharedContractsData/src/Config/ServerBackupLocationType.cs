/*
 * Enum of where a server backup location sits: local, WAN, none, Aos and later kinds; members take
 * values 0 to 7 in declaration order.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    public enum ServerBackupLocationType
    {
        [EnumMember]
        Local,
        [EnumMember]
        Wan,
        [EnumMember]
        None,
        [EnumMember]
        Aos,
        // Appended for the MSP client (294), which names them.
        [EnumMember] SecondaryLocationV9,
        [EnumMember] LegacyLocation,
        [EnumMember] CenterDevice,
        [EnumMember] CenterDeviceBackupManager
    }
}
