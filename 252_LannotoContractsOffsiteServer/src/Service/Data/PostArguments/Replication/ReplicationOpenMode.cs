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
    QueryVersions = 8, // query the server for the ServerVersions

    [EnumMember]
    Clean = 16, // clean up; opens no connection to the VM host

    [EnumMember]
    ExternalConnection2012 = 32, // a session over an external connection from a 2012 host

    [EnumMember]
    ReSyncWithOod = 64, // resynchronise the replica (OOD)

    [EnumMember]
    ReSyncWithOodSmallVm = 128, // as ReSyncWithOod, for a small VM

    [EnumMember]
    AttachFromOodAtFailback = 256, // attach at failback (OOD); the OS type comes from the stored VM
    // Appended for the offsite server library (264), which names them.
    ManualSeed = 512,
    OpenForBackup = 1024,
    Update = 2048,
  }
}
