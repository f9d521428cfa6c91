/*
 * Replication session states for data-contract serialization, with later names added as aliases of
 * existing values.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
  [DataContract]
  public enum ReplicationSessionStatus
  {
    #region Public Properties

    [EnumMember]
    Error,

    [EnumMember]
    CopyingMapping,

    [EnumMember]
    WaitingForMerge,

    [EnumMember]
    Success,

    [EnumMember]
    Aborted,

    [EnumMember]
    WaitingForRollback,

    [EnumMember]
    Running,

    // The states a target session ends in or is looked up as.
    [EnumMember]
    Unknown,

    [EnumMember]
    Closed,

    [EnumMember]
    ClosedWithWarnings,

    [EnumMember]
    LastKnownDetached,

    [EnumMember]
    NotFound,

    [EnumMember]
    Cancelled,
    #endregion
    // The offsite server library's (264) names.
    Successful = Success,
    /// <summary>
    /// Aliases share values: Failed is 0 like Error and NotStarted is 7 like Unknown, so one switch
    /// cannot label both.
    /// </summary>
    Failed = Error,
    CompletedWithWarnings = ClosedWithWarnings,
    NotStarted = Unknown,
    /// <summary>
    /// Explicit 13 continues right after Cancelled, which is implicitly 12.
    /// </summary>
    [EnumMember] CompletedWithException = 13,
    [EnumMember] ExceptionDuringRunningSession = 14,
    [EnumMember] OutOfSync = 15,
    [EnumMember] WaitingCompleteAcknowledgement = 16,
  }
}
