/*
 * Holds one replication session on the target side. It wraps a target provider, builds a job
 * record from the start request, and exposes progress, VM identity and tracing taken from that
 * provider. The constructor validates the request and fixes the open mode before building the job
 * record, because the job's sub-operation type depends on that mode. Progress readers lock the
 * shared job record, and Dispose disposes the provider once.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication;
using Lannoto.Providers.Replication.Contracts;
using Lannoto.Providers.Replication.Providers.Target.Base;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Newtonsoft.Json;
using System;
using BaseResult = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseResult;
using OperationControllerStatus = Lannoto.Contracts.Data.Controllers.OperationControllerStatus;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;

namespace Lannoto.Providers.Replication.Data
{
    internal sealed class ReplicationSession : ReplicationSessionStoreItem<Guid>
    {
        /// <summary>
        /// Shared job record. It also serves as the lock object for Progress, and the same instance
        /// is handed out in every progress snapshot.
        /// </summary>
        public readonly SlimJob slimJob;
        public readonly ReplicationTargetProvider Provider;
        public readonly string CustomerDisplayName;
        public readonly HostOperatingSystemType OsType;
        public readonly DateTime SourceOperationStartTime;
        /// <summary>
        /// Read and set only under lock(this) in Dispose.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Built anew on each read from the job record and session fields; nothing is cached. A
        /// null customer display name makes the result's IsValid false.
        /// </summary>
        public ReplicationExtraDetails ExtraDetails => new ReplicationExtraDetails
        {
            ClusterId = slimJob.ClusterId,
            CustomerDisplayName = CustomerDisplayName,
            HostId = slimJob.HostId,
            HostName = slimJob.HostName,
            HostType = slimJob.HostType,
            VmId = slimJob.VirtualMachineSystemId,
            VmName = slimJob.VmName,
            OsType = OsType
        };

        /// <summary>
        /// sessionGuid is not checked against Guid.Empty, and customerDisplayName may be null.
        /// </summary>
        public ReplicationSession(Guid sessionGuid, ReplicationTargetProvider provider, StartReplicationSessionDetails sessionDetails, string customerDisplayName)
        {
            if (provider == null)
                throw new ArgumentNullException(nameof(provider));
            if (sessionDetails == null)
                throw new ArgumentNullException(nameof(sessionDetails));
            // Undefined values as well as Unknown are rejected, so OpenMode is always a concrete
            // mode.
            if (!Enum.IsDefined(typeof(ReplicationOpenMode), sessionDetails.ReplicationOpenMode) || sessionDetails.ReplicationOpenMode == ReplicationOpenMode.Unknown)
                throw new ArgumentException(nameof(ReplicationOpenMode));

            // OpenMode must be assigned before slimJob is built below, because the sub-operation
            // type is read from it.
            OpenMode = sessionDetails.ReplicationOpenMode;
            CustomerDisplayName = customerDisplayName;
            OsType = sessionDetails.HostOperatingSystemType;

            // The job id is the session GUID in hyphenated "D" form. Add mode is reported as a
            // replication add and every other mode as a restore.
            slimJob = new SlimJob
            {
                ID = sessionGuid.ToString("D"),
                ClusterId = sessionDetails.ClusterId,
                HostLabel = sessionDetails.HostLabel,
                HostName = sessionDetails.HostName,
                JobOperationType = JobOperationType.Replication,
                JobSubOperationType = OpenMode == ReplicationOpenMode.Add
                    ? JobSubOperationType.ReplicationAdd
                    : JobSubOperationType.Restore,
                OperationResult = BaseResult.InProgress,
                VirtualMachineSystemId = sessionDetails.VmSystemId,
                VmName = sessionDetails.VmName,
                CustomerDisplayName = CustomerDisplayName,
                HostId = sessionDetails.HostId,
                HostType = sessionDetails.HostType,
                VirtualMachineDbId = sessionDetails.VmId,
                ReplicationTargetHostId = sessionDetails.ReplicationHostId
            };

            Provider = provider;
            // VmIdentifier is a struct, so this stores a copy of the provider's value at
            // construction. ToString, by contrast, reads Provider.Vm each time it is called.
            Vm = provider.Vm;
            SourceOperationStartTime = sessionDetails.SourceOperationStartTime;
        }

        internal override ProgressContainer Progress
        {
            get
            {
                // Serializes concurrent progress readers on the job record.
                lock (slimJob)
                {
                    // Provider progress is read once, so Current, Total and the state code all
                    // come from one snapshot.
                    var progress = Provider.Progress;
                    // Abort is never allowed. The progress is visible only when the provider
                    // reports a first version, and a marquee is shown in every state except
                    // Transferring.
                    return new ProgressContainer
                    {
                        Job = slimJob,
                        Status = OperationControllerStatus.Processing,
                        Progress = new BaseProgressObject
                        {
                            AllowAbort = false,
                            Current = progress.Current,
                            CurrentOperationCode = progress.State.ToString(),
                            Total = progress.Max,
                            CustomerId = Provider.Vm.CustomerId,
                            Visible = Provider.IsFirstVersion,
                            ShowMarquee = progress.State != ReplicationProgressState.Transferring,
                            CustomerDisplayName = CustomerDisplayName,
                            ReplicationInProgress = true
                        }
                    };
                }
            }
        }
        internal override VmIdentifier Vm { get; }

        internal override ReplicationOpenMode OpenMode { get; }

        public override ITraceSource SessionTracer => Provider.SessionTracer;

        public override string ToString()
        {
            return Provider.Vm.ToString();
        }


        public override void Dispose()
        {
            lock (this)
            {
                if (disposed)
                    return;
                // disposed is set only after Provider.Dispose returns, so if that call throws, a
                // later Dispose tries again. Repeated calls after a successful dispose return at
                // once.
                Provider.Dispose();
                disposed = true;
            }
        }
    }
}
