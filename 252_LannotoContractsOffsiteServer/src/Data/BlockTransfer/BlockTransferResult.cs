/*
 * Outcomes of block and file transfer calls, serialized by member name. Success is 0, so an
 * unassigned value reads as Success.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.BlockTransfer
{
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
    FileTransferCancelled,
    // The block queue's outcomes as the offsite server library (264) names them.
    OK = Success,
    Failed = Error,
    Cancelled = FileTransferCancelled,
    Empty = FileQueueIsEmpty,
    /// <summary>
    /// FileTransferCancelled is 7, so EndOfData and Closed take the next two values.
    /// </summary>
    [EnumMember] EndOfData = 8,
    [EnumMember] Closed = 9,
  }
}
