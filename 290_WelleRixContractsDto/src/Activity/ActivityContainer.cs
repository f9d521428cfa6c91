/*
 * Bundles one activity's job, its progress snapshot and its controller status into one
 * data-contract object that travels as a unit.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Activity;

[Serializable]
[DataContract]
public class ActivityContainer
{
    /// <summary>
    /// Only constructed instances start Pending and shown; DataContractSerializer skips
    /// constructors when it reads, so a deserialized container does not get these values from here.
    /// </summary>
    public ActivityContainer()
    {
        Status = OperationControllerStatus.Pending;
        HideFromUi = false;
    }

    [DataMember]
    public ActivityJob Job { get; set; }

    [DataMember]
    public ActivityProgress Progress { get; set; }

    [DataMember]
    public OperationControllerStatus Status { get; set; }

    [DataMember]
    public bool SnapShotTaken { get; set; }

    [DataMember]
    public bool HideFromUi { get; set; }
}
