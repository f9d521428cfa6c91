using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
  /// <summary>
  /// The serialized names of the members must stay stable across service versions, so new values
  /// should only be appended.
  /// </summary>
  [DataContract]
  public enum BlockTransferResult
  {
    [EnumMember]
    Success,
    [EnumMember]
    None,
    [EnumMember]
    FileQueueIsEmpty,
    [EnumMember]
    FileDoesNotExist,
    [EnumMember]
    Error,
    [EnumMember]
    RetryableError,
    [EnumMember]
    FileTransferCompleted,
    [EnumMember]
    FileTransferCancelled
  }
}
