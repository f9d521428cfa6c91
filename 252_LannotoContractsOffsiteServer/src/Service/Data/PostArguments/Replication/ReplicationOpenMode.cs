#region Using
using System.Runtime.Serialization;
#endregion

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
  /// <summary>
  /// Values are powers of two apart from Unknown; the shown code does not combine them.
  /// </summary>
  [DataContract]
  public enum ReplicationOpenMode
  {
    [EnumMember]
    Unknown = 0, // something went wrong

    [EnumMember]
    Add = 1, // add a new VM Version

    [EnumMember]
    Attach = 2, // attach a config that comes from a different OS Instance

    [EnumMember]
    Consolidate = 4, // run consolidation

    [EnumMember]
    QueryVersions = 8 // query the server for the ServerVersions
  }
}
