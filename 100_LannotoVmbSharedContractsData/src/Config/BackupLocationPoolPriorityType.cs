using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    /// <summary>
    /// NormalPriority is value 0 and the default for an unset field.
    /// </summary>
    [DataContract]
    public enum BackupLocationPoolPriorityType
    {
        [EnumMember]
        NormalPriority,
        [EnumMember]
        DayPriority,
        // Appended for the MSP client (294), which names them.
        [EnumMember] Custom
    }
}
