/*
 * Product polling actions numbered from 1, so the default value 0 names no member; Updated and
 * UpdateCheck continue at 4 and 5.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    [DataContract]
    public enum ProductPollingActionType
    {
        [EnumMember]
        Install = 1,
        [EnumMember]
        Activation = 2,
        [EnumMember]
        Reactivate = 3,
        // Appended for the engine (221), which names them.
        [EnumMember] Updated = 4,
        [EnumMember] UpdateCheck = 5
    }
}
