/*
 * Enum of server backup location kinds, from Local (0) to Aos (3), with no DataContract on the
 * enum.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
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
        Aos
    }
}
