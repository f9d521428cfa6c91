/*
 * Session kinds with fixed numeric values, where 0 is UnknownSession and the kinds from backup to
 * replication are 1 to 5.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
  [DataContract]
  public enum SessionType
  {
    [EnumMember]
    UnknownSession = 0,
    [EnumMember]
    BackupSession = 1,
    [EnumMember]
    RestoreSession = 2,
    [EnumMember]
    TestSession = 3,
    [EnumMember]
    RetentionSession = 4,
    [EnumMember]
    ReplicationSession = 5,
  }
}
