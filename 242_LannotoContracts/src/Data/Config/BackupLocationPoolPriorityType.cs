/*
 * Data-contract enum of pool priority: NormalPriority (0), the default, or DayPriority (1).
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public enum BackupLocationPoolPriorityType
    {
        [EnumMember]
        NormalPriority,
        [EnumMember]
        DayPriority
    }
}
