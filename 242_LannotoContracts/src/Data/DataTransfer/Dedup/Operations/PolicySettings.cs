/*
 * Empty contract base. KnownType lets a RetentionSettings be serialized where PolicySettings is
 * declared.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {

    [DataContract]
    [KnownType(typeof(RetentionSettings))]
    public class PolicySettings {
    }
}
