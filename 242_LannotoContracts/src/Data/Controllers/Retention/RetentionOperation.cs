/*
 * Data-contract enum with one retention operation, Delete, valued 0.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers.Retention
{
    [DataContract]
    public enum RetentionOperation
    {
        [EnumMember]
        Delete
    }
}
