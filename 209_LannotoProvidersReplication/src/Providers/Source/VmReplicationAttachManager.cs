/*
 * Controls attach, discard and make-live actions on a replication session that is opened in Attach
 * mode on the offsite server. Each public action logs a trace, then gives PerformAsyncCall from
 * the base class a work delegate, a success test on the response, a display name and a timeout
 * taken from the options. The work delegates call the control proxy with the base class's
 * connection details, session id and replication session id. Discard and make-live make the same
 * detach call and differ only in one boolean flag.
 */
using System;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.Replication.Providers.Source
{
    public class VmReplicationAttachManager : VmReplicationSourceManagerBase, IVmReplicationAttachManager
    {
        /// <summary>
        /// Set by AttachVm and read by AttachVmDoWork, which runs later inside PerformAsyncCall, so
        /// the value has to be stored here before the async call starts.
        /// </summary>
        private DateTime attachVersion;

        /// <summary>
        /// The base class is opened in Attach mode, and the current local time is passed as its
        /// DateTime argument.
        /// </summary>
        public VmReplicationAttachManager(Host hostMachine, VirtualMachine virtualMachine, ServerBackupLocation serverBackupLocation, CancellationToken cancellationToken, Action<Exception> SetExternalError, IProxy clientProxy, IReplicationControllerOptions replicationControllerOptions, ILogProvider logger)
            : base(hostMachine, virtualMachine, serverBackupLocation, DateTime.Now, cancellationToken, SetExternalError, Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication.ReplicationOpenMode.Attach, clientProxy, replicationControllerOptions, logger)
        {

        }

        public void AttachVm(DateTime attachVersion, string newVmName)
        {
            this.attachVersion = attachVersion;
            logger.Trace(this, MethodBase.GetCurrentMethod(), string.Format("Attaching version {0}", attachVersion));
            // An attach succeeds when the response's Attached flag is true, and it is bounded by
            // the AttachTimeout2012 option.
            PerformAsyncCall<ReplicationAttachResponse>((p, a) => AttachVmDoWork(p, newVmName, a), (ReplicationAttachResponse resp) => resp.Attached, "Attach", replicationControllerOptions.AttachTimeout2012);
        }


        private ReplicationAttachResponse AttachVmDoWork(Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client.IReplicationControlProxy proxy, string newVmName, bool abort)
        {
            // Guards against an unset version: if AttachVm was given DateTime.MinValue, which
            // equals default(DateTime), the work delegate throws ArgumentNullException naming
            // attachVersion instead of calling the server.
            if (attachVersion == default(DateTime))
            {
                throw new ArgumentNullException("attachVersion");
            }

            // startReplicationResponse is dereferenced here, so it must already be set in the base
            // class, or this call throws.
            return proxy.ReplicationAttach(this.controlConnectionDetails, this.sessionId, this.startReplicationResponse.ReplicationSessionId, attachVersion, newVmName, abort);
        }

        public void DiscardVm()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Discarding attached vm");
            // Success for discard is judged by the response's Detached flag, and the
            // AttachDiscardTimeout option bounds the wait.
            PerformAsyncCall<ReplicationDetachResponse>(DiscardVmDoWork, (ReplicationDetachResponse resp) => resp.Detached, "Discard", replicationControllerOptions.AttachDiscardTimeout);
        }

        private ReplicationDetachResponse DiscardVmDoWork(Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client.IReplicationControlProxy proxy, bool abort)
        {
            // Passing true as the detach flag is the only thing that makes this a discard rather
            // than the make-live call below.
            return proxy.ReplicationDetach(this.controlConnectionDetails, this.sessionId, this.startReplicationResponse.ReplicationSessionId, true, abort);
        }

        public void MakeVmLive()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Making vm live");
            PerformAsyncCall<ReplicationDetachResponse>(MakeVmLiveDoWork, (ReplicationDetachResponse resp) => resp.Detached, "Make Vm Live", replicationControllerOptions.MakeVmLiveTimeout);
        }

        private ReplicationDetachResponse MakeVmLiveDoWork(Lannoto.Contracts.OffsiteServer.Service.Interfaces.Client.IReplicationControlProxy proxy, bool abort)
        {
            // Same detach call as discard but with false as the flag, bounded by the
            // MakeVmLiveTimeout option.
            return proxy.ReplicationDetach(this.controlConnectionDetails, this.sessionId, this.startReplicationResponse.ReplicationSessionId, false, abort);
        }
    }
}
