/*
 * Shared lifecycle of a dedup service: Start takes a realm id, Stop ends the service, and
 * ServiceState reports one of four states. RebuildState is a serializable data contract enum,
 * returned by rebuild status checks.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

public enum DedupServiceState
{
    Stopped,
    StartedAndFunctional,
    RecoverableError,
    UnrecoverableError
}

public interface IDedupServiceBasic
{
    void Start(Guid realmId);
    void Stop();

    void SaveData();
    void ClearRealmDataAndKillList(int rawDataFileId);

    DedupServiceState ServiceState { get; }
    Guid RealmID { get; }
    string DedupServiceId { get; }
}

[DataContract]
[Serializable]
public enum RebuildState
{
    [EnumMember]
    NotRequired,

    [EnumMember]
    Required,

    [EnumMember]
    ReBuilding,

    [EnumMember]
    ReBuildError,

    [EnumMember]
    RequiredCannotRebuild
}
