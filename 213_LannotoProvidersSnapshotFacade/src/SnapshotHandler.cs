/*
 * Wraps snapshot and changed-block tracking work behind one handler that forwards calls to two
 * injected services. Drive discovery, file lists, job interest, backup completion, snapshot
 * requests and polling go to the VSS manager. File attributes, file system ids and change
 * calculations go to the CBT provider, which also receives the shared log provider. Each single-VM
 * overload wraps its machine in a one-element list and calls the list overload. The GetSnapshot
 * overloads turn any exception into a failed SnapshotResult whose ready event is already signaled,
 * so a caller waiting through WaitForSnapshotReady gets the failure back at once instead of timing
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Contracts.Interfaces.VSS.Cache;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Vss;

namespace Lannoto.Providers.SnapshotFacade
{
    public class SnapshotHandler : ISnapshotHandler
    {
        private readonly IVssManager vssManager;
        private readonly ICbtProvider cbtProvider;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// All three dependencies are required, so a null argument fails here at construction
        /// rather than at the first forwarded call.
        /// </summary>
        public SnapshotHandler(IVssManager vssManager, ICbtProvider cbtProvider, ILogProvider logProvider)
        {
            if (vssManager == null) throw new ArgumentNullException("vssManager");
            if (cbtProvider == null) throw new ArgumentNullException("cbtProvider");
            if (logProvider == null) throw new ArgumentNullException("logProvider");

            this.vssManager = vssManager;
            this.cbtProvider = cbtProvider;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// A null virtualMachine is not rejected here: it becomes a one-element list holding null,
        /// and the manager receives that list.
        /// </summary>
        public List<string> GetDrivesToShadow(VirtualMachineBase virtualMachine)
        {
            return GetDrivesToShadow(new List<VirtualMachineBase> { virtualMachine });
        }

        public List<string> GetDrivesToShadow(List<VirtualMachineBase> virtualMachines)
        {
            return vssManager.GetDrivesToShadow(virtualMachines);
        }

        public List<VmVssDescriptor> GetFileList(VirtualMachineBase virtualMachine)
        {
            return GetFileList(new List<VirtualMachineBase> { virtualMachine });
        }

        public List<VmVssDescriptor> GetFileList(List<VirtualMachineBase> virtualMachines)
        {
            return vssManager.GetFileList(virtualMachines);
        }

        public void AddJobInterest(string snapshotRequestId, string jobId)
        {
            vssManager.AddJobInterest(snapshotRequestId, jobId);
        }

        public void BackupCompleted(string groupId, string jobId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier, HostOperatingSystemType hostOsType)
        {
            vssManager.BackupCompleted(groupId, jobId, snapshotId, clusterVmIdentifier, hostOsType);
        }

        public FileAttributes GetFileAttributes(string currentVssFilePath)
        {
            return cbtProvider.GetFileAttributes(currentVssFilePath);
        }

        /// <summary>
        /// With a bool in the seventh position, this call binds to the overload that works out the
        /// volumes and honors appConsistent, not to the one that takes an explicit volume list.
        /// </summary>
        public SnapshotResult GetSnapshot(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, VirtualMachineBase virtualMachine, 
            bool appConsistent, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            return GetSnapshot(groupId, clusterId, hostId, hostOsType, jobId, new List<VirtualMachineBase> { virtualMachine }, appConsistent, snapshotNewerThan, isCsv, cbtEnabled);
        }

        /// <summary>
        /// This overload always asks for a crash-consistent snapshot and passes the caller's
        /// volumes on unchecked, so an empty list is not caught here the way it is in the overload
        /// that works out the volumes itself.
        /// </summary>
        public SnapshotResult GetSnapshot(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, string jobId, 
            List<VirtualMachineBase> virtualMachines, List<string> volumes, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            try
            {
                // Snapshot age enforcement must happen on UTC times. 
                if (snapshotNewerThan.Kind != DateTimeKind.Utc)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Snapshot age tolerance must be of kind UTC.");
                    // This exception is caught by the handler below, so the caller never sees an
                    // ArgumentException and receives a FailedWithError result instead.
                    throw new ArgumentException("Snapshot age tolerance must be of kind UTC.", "snapshotNewerThan");
                }
                return vssManager.GetCrashConsistentSnapshotRequest(groupId, clusterId, hostId, hostOsType, jobId, virtualMachines, volumes, snapshotNewerThan, isCsv, cbtEnabled);
            }
            catch (Exception ex)
            {
                // Every exception becomes a returned result, so callers must check SnapshotStatus
                // rather than rely on catching exceptions.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Get snapshot failed", ex);
                var errorMessage = new ErrorMessage { Severity = ErrorMessageSeverity.Error };
                errorMessage.BuildFromException(DateTime.Now, ex, "");
                // The event starts signaled, so the first WaitForSnapshotReady returns true at
                // once. Because it is an AutoResetEvent, that wait resets it, and a second wait on
                // the same result blocks until its timeout.
                return new SnapshotResult
                {
                    ClusterId = clusterId,
                    HostId = hostId,
                    SnapshotStatus = SnapshotResultStatus.FailedWithError,
                    SnapshotError = errorMessage,
                    SnapshotReady = new AutoResetEvent(true),
                    SnapshotWaitHeartbeat = DateTime.UtcNow
                };
            }
        }

        public SnapshotResult GetSnapshot(string groupId, string clusterId, string hostId, HostOperatingSystemType hostOsType, 
            string jobId, List<VirtualMachineBase> virtualMachines, bool appConsistent, DateTime snapshotNewerThan, bool isCsv, bool cbtEnabled)
        {
            try
            {
                // Snapshot age enforcement must happen on UTC times. 
                if (snapshotNewerThan.Kind != DateTimeKind.Utc)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Snapshot age tolerance must be of kind UTC.");
                    throw new ArgumentException("Snapshot age tolerance must be of kind UTC.", "snapshotNewerThan");
                }
                // The volumes come from the VSS manager. For example, one VM whose files lie on
                // two drives should yield two entries, and those entries are passed to whichever
                // request is chosen below.
                var volumes = GetDrivesToShadow(virtualMachines);
                // A null or empty drive list means there is nothing to shadow. The thrown error
                // code is caught below and reported as a failed result, so no snapshot request is
                // made.
                if (volumes == null || !volumes.Any())
                {
                    throw new Exception("ALTERR_SNAPSHOTHANDLER_001");
                }
                // appConsistent selects the manager's request type. Both branches receive the same
                // arguments, including the volumes just worked out.
                return appConsistent
                    ? vssManager.GetAppConsistentSnapshotRequest(groupId, clusterId, hostId, hostOsType, jobId, virtualMachines, volumes, snapshotNewerThan, isCsv, cbtEnabled)
                    : vssManager.GetCrashConsistentSnapshotRequest(groupId, clusterId, hostId, hostOsType, jobId, virtualMachines, volumes, snapshotNewerThan, isCsv, cbtEnabled);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Get snapshot failed", ex);
                var errorMessage = new ErrorMessage { Severity = ErrorMessageSeverity.Error };
                errorMessage.BuildFromException(DateTime.Now, ex, "");
                return new SnapshotResult
                {
                    ClusterId = clusterId,
                    HostId = hostId,
                    SnapshotStatus = SnapshotResultStatus.FailedWithError,
                    SnapshotError = errorMessage,
                    SnapshotReady = new AutoResetEvent(true),
                    SnapshotWaitHeartbeat = DateTime.UtcNow
                };
            }
        }

        /// <summary>
        /// The heartbeat is stamped with the UTC time at which the wait begins, before blocking. It
        /// is set on the result object the reference points to, so the caller's copy sees the new
        /// value. WaitOne returns false when waitTime passes without a signal. On success, the
        /// auto-reset event clears itself for the next waiter.
        /// </summary>
        public bool WaitForSnapshotReady(ref SnapshotResult snapshotResult, TimeSpan waitTime)
        {
            snapshotResult.SnapshotWaitHeartbeat = DateTime.UtcNow;
            return snapshotResult.SnapshotReady.WaitOne(waitTime);
        }

        /// <summary>
        /// The handler's own log provider is passed through, so CBT calculations log to the same
        /// sink as the snapshot calls.
        /// </summary>
        public CbtChangesResult CalculateCbtChanges(string fromSnapshotSetId, string toSnapshotSetId, string fromSnapshotVolumeId, string toSnapshotVolumeId,
            string vssFilePath, string previousFileId)
        {
            return cbtProvider.CalculateCbtChanges(fromSnapshotSetId, toSnapshotSetId, fromSnapshotVolumeId, toSnapshotVolumeId, vssFilePath, previousFileId, logProvider);
        }

        public string GetFileSystemId(string vssFilePath)
        {
            return cbtProvider.GetFileSystemId(vssFilePath, logProvider);
        }

        /// <summary>
        /// This polling overload also passes the host OS type to the manager. The other overloads
        /// pass only request ids.
        /// </summary>
        public void PollSnapshot(string snapshotId, HostOperatingSystemType hostOsType)
        {
            vssManager.PollSnapshotRequest(snapshotId, hostOsType);
        }

        public void PollSnapshot(string snapshotRequestId)
        {
            vssManager.PollSnapshotRequest(snapshotRequestId);
        }

        /// <summary>
        /// The whole list goes to the manager in one call rather than being polled one id at a time
        /// here.
        /// </summary>
        public void PollSnapshots(List<string> snapshotRequestIds)
        {
            vssManager.PollSnapshotRequests(snapshotRequestIds);
        }
    }
}
