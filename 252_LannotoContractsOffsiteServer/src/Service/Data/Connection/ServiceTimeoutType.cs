/*
 * Timeout classes for service connections, serialized by member name.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Connection
{
  [DataContract]
  public enum ServiceTimeoutType
  {
    [EnumMember]
    Short,
    [EnumMember]
    Medium,
    [EnumMember]
    Long,
    [EnumMember]
    Infinite,
    [EnumMember]
    Custom
  }
}
