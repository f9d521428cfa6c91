/*
 * Kinds of instructions posted to the service. Members serialize by name, but their numeric values
 * follow declaration order from 0, so inserting a member in the middle shifts the values of every
 * member after it.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
  [Serializable]
  [DataContract]
  public enum InstructionType
  {
    [EnumMember]
    Default,
    [EnumMember]
    GetRestoreData,
    [EnumMember]
    AsyncResponse,
    [EnumMember]
    FailedOperation,
    [EnumMember]
    KeepAlive,
    [EnumMember]
    UpsertRetentionPolicy,
    [EnumMember]
    UpdateResult,
    [EnumMember]
    Abort,
    [EnumMember]
    IsV7MigrateRequired,
    [EnumMember]
    SendKey,
    [EnumMember]
    V7MigrationProgressRequest,
    [EnumMember]
    IsBackupInitialisedState,
    [EnumMember]
    RebuildProgress,
    [EnumMember]
    OperationProgress,
    [EnumMember]
    StartDataVerification,
    [EnumMember]
    GetAllConfigIds,
    [EnumMember]
    GetConfig,
    [EnumMember]
    RealmLockProgressRequest,
  }
}
