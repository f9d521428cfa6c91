/*
 * Serializable wrapper that follows one job's run: the job, its progress object, the controller
 * status, whether a snapshot was taken, and whether the UI should hide it.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [Serializable]
    [DataContract]
    public class ProgressContainer
    {
        /// <summary>
        /// A new container starts Pending and visible, before any progress is reported.
        /// </summary>
        public ProgressContainer()
        {
            Status = OperationControllerStatus.Pending;
            HideFromUi = false;
        }

        [DataMember]
        public SlimJob Job { get; set; }

        [DataMember]
        public Vmb.SharedContracts.Data.Controllers.BaseProgressObject Progress { get; set; }

        [DataMember]
        public OperationControllerStatus Status { get; set; }

        [DataMember]
        public bool SnapShotTaken { get; set; }

        [DataMember]
        public bool HideFromUi { get; set; }
    }
}
