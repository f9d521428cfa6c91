/*
 * Whether a reset covers one item or several, with fixed values.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Reset
{
    [DataContract]
    public enum ResetScope
    {
        [EnumMember]
        Single = 0,
        [EnumMember]
        Multiple = 1
    }
}
