/*
 * Whether a reset applies to a single item or to multiple items.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Reset
{
    [DataContract]
    public enum ResetScope
    {
        [EnumMember]
        Single,
        [EnumMember]
        Multiple
    }
}
