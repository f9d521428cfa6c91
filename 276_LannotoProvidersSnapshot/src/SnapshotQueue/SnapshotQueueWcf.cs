/*
 * Forwards every snapshot-queue operation to an agent's custom auth service as one remote call, so
 * callers work with plain return values instead of service envelopes. Each member follows the same
 * sequence. It opens a connection with the connection manager's default details and calls the
 * matching proxy operation inside the callback. It then checks that the returned ServiceReturn
 * reports OK, and finally returns its data or nothing. On any failure the member logs a trace and
 * throws an Exception whose message is that member's own code, numbered 001 to 010. No state is
 * kept between calls apart from the three injected collaborators, so each call opens its own
 * connection.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.VSS;
using Lannoto.Contracts.Data.VSS.Repo;
using VolumeDetail = Lannoto.Contracts.Data.VSS.Repo.VolumeDetail;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Providers.Snapshot.SnapshotQueue
{
    /// <summary>
    /// This WCF Implementation is used to access the Queue on the Agent through the custom auth service proxy.
    /// </summary>
    public class SnapshotQueueWcf : ISnapshotQueue
    {
        /// <summary>
        /// Opens the connection and runs a callback against the agent's custom auth service proxy;
        /// every member routes its remote call through this helper.
        /// </summary>
        private readonly IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper;
        /// <summary>
        /// Asked on every call for its default connection details, so a change in the default
        /// connection applies to the next operation without rebuilding this object.
        /// </summary>
        private readonly IConnectionManager connectionManager;
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Initiates a new instance of SnapshotQueueWcf.
        /// </summary>
        public SnapshotQueueWcf(IProxyHelper<IAgentCustomAuthService> agentCustomAuthProxyHelper, IConnectionManager connectionManager, ILogProvider logProvider)
        {
            // The three null checks run before any field is assigned, so a partly built instance
            // never exists and the members never need their own null guards on the collaborators.
            if (agentCustomAuthProxyHelper == null)
            {
                throw new ArgumentNullException("agentCustomAuthProxyHelper");
            }

            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.agentCustomAuthProxyHelper = agentCustomAuthProxyHelper;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Gettor for the snapshot queue details.
        /// </summary>
        public Dictionary<string, SnapshotQueueItem> Queue
        {
            // Every read of this property makes a fresh remote call, because nothing is cached;
            // reading it twice costs two round trips and may give two different dictionaries.
            get
            {
                // Starts as null and is only filled inside the callback; if the callback never
                // runs, the ReturnResult check below throws, and the catch turns that into the
                // same 001 error.
                ServiceReturn<Dictionary<string, SnapshotQueueItem>> serviceReturn = null;

                try
                {
                    // The lambda captures serviceReturn so the proxy result can leave the
                    // callback, because the helper's callback has no return value of its own.
                    this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                    {
                        serviceReturn = proxy.GetSnapshotQueue();
                    });

                    // A non-OK result is logged with its status and turned into an exception here,
                    // so callers never receive data from a failed call.
                    if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                    {
                        this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                        // This exception is thrown inside the try, so the catch below logs it a
                        // second time and wraps it. The caller then sees the 001 code on the outer
                        // exception and this one as its InnerException.
                        throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_001");
                    }

                    return serviceReturn.ReturnData;
                }
                catch (Exception e)
                {
                    // Every failure in the getter ends here, whether it comes from opening the
                    // connection, the remote call, or the status check. The caller therefore gets
                    // one message code, 001, with the real cause kept as the inner exception.
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_001", e);
                }
            }
        }

        /// <summary>
        /// Adds a Snapshot Group containing a list of objects to be snapshotted at the same time, i.e. All at once.
        /// </summary>
        public void AddGroup(string groupId, List<GroupItemIdentifier> groupItemIdentifiers)
        {
            // The same null-start, capture and check pattern as the Queue getter applies here;
            // this member returns nothing on success, and any failure becomes an exception
            // carrying code 002.
            ServiceReturn serviceReturn = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.AddGroup(groupId, groupItemIdentifiers);
                });

                // Nothing is returned on success, so throwing on a non-OK status is the only way a
                // caller learns that adding the group failed.
                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_002");
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_002", e);
            }
        }

        /// <summary>
        /// Asks the agent for the VMs of one host within a group; a non-OK status or any thrown
        /// error becomes code 003, so a returned list always comes from an OK reply.
        /// </summary>
        public List<ClusterHostVmIdentifier> GetGroupHostVirtualMachines(string groupId, string hostId)
        {
            ServiceReturn<List<ClusterHostVmIdentifier>> serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.GetGroupHostVirtualMachines(groupId, hostId);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_003");
                }

                return serviceReturn.ReturnData;
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_003", e);
            }
        }

        /// <summary>
        /// Sends the grouped VM details for a group to the agent. The list is passed through as
        /// given, and any failure is reported as code 004.
        /// </summary>
        public void SetGroupHostVirtualMachinesCsvState(string groupId, List<GroupedVmDetail> groupVmDetails)
        {
            ServiceReturn serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.SetGroupHostVirtualMachinesCsvState(groupId, groupVmDetails);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_004");
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_004", e);
            }
        }

        /// <summary>
        /// Passes all nine arguments to the agent unchanged and returns the queue item the agent
        /// sends back. Any failure throws code 005, so a failed request never produces an item.
        /// </summary>
        public SnapshotQueueItem TakeAppConsistentSnapshot(string groupId, string jobId, string clusterId,
                                                           string hostId, HostOperatingSystemType hostOsType,
                                                           List<VirtualMachineBase> virtualMachines,
                                                           List<string> volumes, bool isCsv, bool cbtEnabled)
        {
            ServiceReturn<SnapshotQueueItem> serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.TakeAppConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, virtualMachines, volumes, isCsv, cbtEnabled);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_005");
                }

                return serviceReturn.ReturnData;
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_005", e);
            }
        }
        
        /// <summary>
        /// Has the same shape as TakeAppConsistentSnapshot and only calls the crash-consistent
        /// operation instead; failures carry code 006, which tells the two requests apart in logs.
        /// </summary>
        public SnapshotQueueItem TakeCrashConsistentSnapshot(string groupId, string jobId, string clusterId,
                                                             string hostId, HostOperatingSystemType hostOsType,
                                                             List<VirtualMachineBase> virtualMachines,
                                                             List<string> volumes, bool isCsv, bool cbtEnabled)
        {
            ServiceReturn<SnapshotQueueItem> serviceReturn = null;
            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.TakeCrashConsistentSnapshot(groupId, jobId, clusterId, hostId, hostOsType, virtualMachines, volumes, isCsv, cbtEnabled);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_006");
                }

                return serviceReturn.ReturnData;
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_006", e);
            }
        }

        /// <summary>
        /// Returns the agent's yes-or-no answer and passes back, through the out parameter, the
        /// item as the agent updated it. Any failure throws code 007 instead of returning false.
        /// </summary>
        public bool CanTakeSnapshot(SnapshotQueueItem snapshotQueueItem, out SnapshotQueueItem updatedSnapshotQueueItem)
        {
            ServiceReturn<bool> serviceReturn = null;
            // Set to null at the start so the out parameter is assigned before the try. If the
            // method throws, the caller's variable keeps no item from this call.
            updatedSnapshotQueueItem = null;
            // Exists because a C# lambda cannot use an out parameter, so the proxy's out value is
            // first captured in this local.
            SnapshotQueueItem outSnapshotQueueItem = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.CanTakeSnapshot(snapshotQueueItem, out outSnapshotQueueItem);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_007");
                }

                // Copied only after the OK check passes. On a non-OK status the caller therefore
                // never receives an item that came with a failed reply.
                updatedSnapshotQueueItem = outSnapshotQueueItem;
                return serviceReturn.ReturnData;
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_007", e);
            }
        }

        /// <summary>
        /// Sends only the snapshot id. The agent's reply carries no data, so success is known only
        /// because no exception with code 008 is thrown.
        /// </summary>
        public void UpdateSnapshotTimestamp(string snapshotId)
        {
            ServiceReturn serviceReturn = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.UpdateSnapshotTimestamp(snapshotId);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_008");
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_008", e);
            }
        }

        /// <summary>
        /// Reports a finished snapshot to the agent with its details, snapshot set id, volume
        /// details, and the saveToRepo flag. All of them are forwarded unchanged, and any failure
        /// becomes code 009.
        /// </summary>
        public void SnapshotReady(SnapshotQueueItem snapshotQueueItem, string snapshotDetails, string snapshotSetId,
                                                                              List<VolumeDetail> volumeDetails,
                                                                              bool saveToRepo)
        {
            ServiceReturn serviceReturn = null;

            try
            {
                // Uses a new connection instead of the one from TakeAppConsistentSnapshot or
                // TakeCrashConsistentSnapshot, because no connection or proxy is kept between
                // calls.
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.SnapshotReady(snapshotQueueItem, snapshotDetails, snapshotSetId, volumeDetails, saveToRepo);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_009");
                }
            }
            catch (Exception e)
            {
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_009", e);
            }
        }

        /// <summary>
        /// Tells the agent that a backup is ready for one VM in a group, identified by group id,
        /// snapshot id, VM identifier, and host OS type. Any failure throws code 010, the last code
        /// in this class.
        /// </summary>
        public void BackupReady(string groupId, string snapshotId, ClusterVmIdentifier clusterVmIdentifier,
                                HostOperatingSystemType hostOsType)
        {
            ServiceReturn serviceReturn = null;

            try
            {
                this.agentCustomAuthProxyHelper.OpenConnection(this.connectionManager.GetDefaultConnectionDetails(), proxy =>
                {
                    serviceReturn = proxy.BackupReady(groupId, snapshotId, clusterVmIdentifier, hostOsType);
                });

                if (serviceReturn.ReturnResult != ServiceReturnResult.OK)
                {
                    this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), string.Format("Operation Failed with Status: {0}", serviceReturn.ReturnResult));
                    throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_010");
                }
            }
            catch (Exception e)
            {
                // As in every member, the original error is logged here before it is wrapped, so
                // the trace keeps the full detail while the caller sees only the code and the
                // inner exception.
                this.logProvider.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), e);
                throw new Exception("ALTERR_SNAPSHOTQUEUEWCF_010", e);
            }
        }
    }
}
