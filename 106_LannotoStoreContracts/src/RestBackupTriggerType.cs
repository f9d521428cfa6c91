/*
 * Serializable backup trigger reason; numbering starts at 1, so the default value 0 matches no
 * member.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public enum RestBackupTriggerType
    {
        [EnumMember]
        Manually = 1,

        [EnumMember]
        HealthCheck = 2
    }
}
