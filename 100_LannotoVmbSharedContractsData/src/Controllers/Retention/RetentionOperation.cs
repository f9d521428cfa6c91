/*
 * Retention operations; Delete is the only member, value 0.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers.Retention
{
    [DataContract]
    public enum RetentionOperation
    {
        [EnumMember]
        Delete,
    }
}
