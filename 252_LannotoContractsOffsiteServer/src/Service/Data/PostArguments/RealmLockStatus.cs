/*
 * Progress of a realm lock. Error is -1, and Unlocked through Complete run 0 to 2.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
  [DataContract]
  public enum RealmLockStatus
  {
    [EnumMember]
    Error = -1,
    [EnumMember]
    Unlocked = 0,
    [EnumMember]
    Initializing = 1,
    [EnumMember]
    Complete = 2
  }
}
