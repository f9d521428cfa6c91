#region Using

using System.Runtime.Serialization;

#endregion

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
  /// <summary>
  /// No explicit numbers, so inserting or reordering members shifts the values sent to clients.
  /// </summary>
  [DataContract]
  public enum ReplicationClientStatus
  {
    #region Public Properties

    [EnumMember]
    Success,

    [EnumMember]
    Error,

    [EnumMember]
    Abort,

    // Completed without a new version to send.
    [EnumMember]
    CompleteNoNewVersion,

    // The session failed on the server side.
    [EnumMember]
    ServerError,

    #endregion
    // The offsite server library's (264) names.
    Succeeded = Success,
    Complete = Success,
    Failed = Error,
    Aborted = Abort,
  }
}
