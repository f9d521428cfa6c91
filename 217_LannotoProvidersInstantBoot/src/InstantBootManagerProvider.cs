/*
 * Starts, tracks and ends instant boot sessions, in which a backed-up virtual machine is run on a
 * restore host through an iSCSI port that the host's backup agent exposes. The public Async
 * methods run the private workers (Start, Discard, MakeLive, EndSession) on thread-pool threads
 * through delegate BeginInvoke. Each worker returns an InstantBootCallReadySerializable, and a
 * matching callback raises it as InstantBootCallReadyHandler. Session state is kept in three
 * places: ActiveInstantBoot records in the VirtualMachineSummaryProvider store, the in-memory
 * instantBootOperations and sessionJobs dictionaries, and a DPAPI-protected file that lists open
 * iSCSI ports with host credentials. Start appends to that file, Discard and MakeLive remove
 * entries from it, and CleanupIscsiPorts reads it after a restart. A ten-second timer polls every
 * stored session's status through its agent and raises InstantBootStatusesReadyHandler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.InstantBoot;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.InstantBoot;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Model.Pve;
using Lannoto.Providers.Ssh;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Renci.SshNet;
using ActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using InstantBootType = Lannoto.Vmb.SharedContracts.Data.InstantBoot.InstantBootType;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using TriggerType = Lannoto.Vmb.SharedContracts.Data.Jobs.TriggerType;

namespace Lannoto.Providers.InstantBoot
{
    /// <summary>
    /// Provider implementation of the instant boot manager interface
    /// </summary>
    public class InstantBootManagerProvider : IInstantBootManagerProvider
    {
        /// <summary>
        /// Dictionary collection of all Instant Boot operations
        /// </summary>
        private readonly Dictionary<string, InstantBootOperation> instantBootOperations;

        /// <summary>
        /// A factory which can provide any VMB provider
        /// </summary>
        private readonly IProviderFactory providerFactory;

        /// <summary>
        /// The manager that handles backup agent connections
        /// </summary>
        private readonly IConnectionManager connectionManager;

        /// <summary>
        /// The provider that handles logs
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Flag to check whether there are any statuses pending to be obtained
        /// </summary>
        private bool pendingStatuses;

        /// <summary>
        /// Encryption manager.
        /// </summary>
        private readonly ProtectedDataFileProtector protectedDataFileProtector;

        /// <summary>
        /// Extra entropy handed to the ProtectedDataFileProtector. Data protected with one set of
        /// entropy bytes can only be unprotected with the same bytes, so changing this array makes
        /// every open-ports file written earlier unreadable.
        /// </summary>
        private readonly byte[] entropyKey = { 0x50, 0x4C, 0x41, 0x43, 0x45, 0x48, 0x4F, 0x4C, 0x44, 0x45, 0x52 };

        /// <summary>
        /// Serializer the protector uses to turn OpenIscsiPortsInfo into bytes before protecting
        /// it, and back again when it reads the file.
        /// </summary>
        private readonly JsonSerializer jsonSerializer = new JsonSerializer();

        /// <summary>
        /// Proxy helper for backup agent service connections
        /// </summary>
        private readonly BackupAgentProxyHelper<IBackupAgentService> backupAgentProxyHelper;

        /// <summary>
        /// Last job sent to the agent for each short-term session, keyed by session ID. Retry
        /// copies it to resend, and Discard, MakeLive and EndSession drop it. Every access is
        /// wrapped in lock(sessionJobs) because the workers run on separate thread-pool threads. It
        /// lives only in memory, so it is empty after a restart.
        /// </summary>
        private readonly IDictionary<string, Job> sessionJobs = new Dictionary<string, Job>();

        /// <summary>
        /// Inclusive iSCSI port range, 36200 to 36220, which is 21 ports. Start asks the agent for
        /// free ports inside it and builds the target list with Enumerable.Range(36200, 36220 -
        /// 36200 + 1), which is Range(36200, 21).
        /// </summary>
        private const int IscsiMinimumPort = 36200;
        private const int IscsiMaximumPort = 36220;

        #region Constructor

        /// <summary>
        /// Constructor, initializes instant boot operations dictionary
        /// </summary>
        /// <param name="providerFactory"></param>
        /// <param name="connectionManager"></param>
        /// <param name="logProvider"></param>
        public InstantBootManagerProvider(IProviderFactory providerFactory, IConnectionManager connectionManager, ILogProvider logProvider)
        {
            // Only providerFactory and connectionManager are null-checked. logProvider is stored
            // and passed on to the proxy helper and, in Start, to the VMware environment provider
            // without a check.
            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }
            if (connectionManager == null)
            {
                throw new ArgumentNullException("connectionManager");
            }
            this.providerFactory = providerFactory;
            this.connectionManager = connectionManager;
            this.logProvider = logProvider;
            // One proxy helper is shared by every agent call in this class, whether the connection
            // comes from connectionManager or is built from stored address and token.
            backupAgentProxyHelper = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);
            // CurrentUser scope: only the service account that writes the open-ports file (with
            // host passwords in it) can unprotect it.
            protectedDataFileProtector = new ProtectedDataFileProtector(jsonSerializer, entropyKey, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            //Make sure backup folder exists
            if (!FolderOp.Exists(providerFactory.ProfileFolderProvider.InstantBootFolderParent))
            {
                // Creates the instant boot folder parent only when it is missing, and traces the
                // path. An existing folder is left untouched.
                FolderOp.Create(providerFactory.ProfileFolderProvider.InstantBootFolderParent);

                Tracer.Trace("Created folder: " + providerFactory.ProfileFolderProvider.InstantBootFolderParent, this);
            }

            // In-memory record of the sessions started by this instance. InstantBootAlreadyActive
            // and Start's session-job step read it. It is not rebuilt from the store after a
            // restart.
            instantBootOperations = new Dictionary<string, InstantBootOperation>();

            //Initialize the periodic status collector and start it
            var pendingStatusesTimer = new System.Timers.Timer(10000) { Enabled = false };
            // Elapsed runs on a thread-pool thread every 10000 ms (10 s). AutoReset is left at its
            // default of true, so ticks keep coming even while a previous collection is still
            // running, and the pendingStatuses flag is what stops two collections from
            // overlapping.
            pendingStatusesTimer.Elapsed += PendingStatusesTimerElapsedEvent;
            pendingStatusesTimer.Start();

            // clean up iscsi ports in case the service was terminated unexpectedly
            Action cleanupIscsiPorts = () => {
                try
                {
                    // Runs on a thread-pool thread, so the constructor returns at once. The
                    // 60-second sleep delays the cleanup of ports recorded before an unexpected
                    // stop. Exceptions are caught inside the lambda so that EndInvoke, called on
                    // completion, has nothing to rethrow.
                    Thread.Sleep(60000);
                    CleanupIscsiPorts();
                }
                catch (Exception e)
                {
                    Tracer.Trace("Cleanup ISCSI Ports Exception", e, this);
                }
            };
            // Passing EndInvoke as the completion callback ends the asynchronous call once the
            // lambda finishes, so its result object is not left pending.
            cleanupIscsiPorts.BeginInvoke(cleanupIscsiPorts.EndInvoke, null);
        }

        /// <summary>
        /// Closes the iSCSI ports listed in the protected file, then rewrites the file with what is
        /// left. VMware entries and Proxmox entries each go as one batch to their provider's
        /// checker. Hyper-V entries are grouped by host address and sent to each host's backup
        /// agent. Entries reported closed are removed, and entries that fail to close stay for the
        /// next attempt. Entries of other host types are carried over unchanged. When the file does
        /// not exist, nothing is done.
        /// </summary>
        public void CleanupIscsiPorts()
        {
            if (FileOp.Exists(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts))
            {
                // One out variable serves all three passes. Each pass filters the list only when
                // the variable is non-null after its call.
                OpenIscsiPortsInfo closedIscsiPort = null;
                var openIscsiPortsInfo = protectedDataFileProtector.UnprotectAndDeserialize<OpenIscsiPortsInfo>(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);

                // cleanup the vmware hosts
                OpenIscsiPortsInfo vmwareHostView = new OpenIscsiPortsInfo();
                // Copies only the VMware entries into a separate view, so the checker never sees
                // Proxmox or Hyper-V entries.
                vmwareHostView.OpenIscsiPorts.AddRange(openIscsiPortsInfo.OpenIscsiPorts.Where(x => x.HostType == HostType.VMwareHostType));
                if (vmwareHostView.OpenIscsiPorts.Any())
                {
                    try
                    {
                        providerFactory.VmwareBootFromBackupIscsiCheck().CleanupISCSI(vmwareHostView, out closedIscsiPort);
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace("CleanupISCSI", "an error occurred while cleaning up vmware iscsi portals", e, this, "CleanupIscsiPorts");
                    }
                    if (closedIscsiPort != null)
                    {
                        openIscsiPortsInfo.OpenIscsiPorts = openIscsiPortsInfo.OpenIscsiPorts.Where(x => !closedIscsiPort.OpenIscsiPorts.Any(y => x.HostAddress == y.HostAddress && x.HostName == y.HostName)).ToList();
                    }
                }

                // cleanup the proxmox hosts
                OpenIscsiPortsInfo proxmoxHostView = new OpenIscsiPortsInfo();
                // Same pass as for VMware, restricted to Proxmox entries and using the Proxmox
                // checker. Entries removed by the VMware pass are no longer in the list here.
                proxmoxHostView.OpenIscsiPorts.AddRange(openIscsiPortsInfo.OpenIscsiPorts.Where(x => x.HostType == HostType.ProxmoxHostType));
                if (proxmoxHostView.OpenIscsiPorts.Any())
                {
                    try
                    {
                        providerFactory.ProxmoxBootFromBackupIscsiCheck().CleanupISCSI(proxmoxHostView, out closedIscsiPort);
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace("CleanupISCSI", "an error occurred while cleaning up Proxmox iscsi portals", e, this, "CleanupIscsiPorts");
                    }
                    if (closedIscsiPort != null)
                    {
                        openIscsiPortsInfo.OpenIscsiPorts = openIscsiPortsInfo.OpenIscsiPorts.Where(x => !closedIscsiPort.OpenIscsiPorts.Any(y => x.HostAddress == y.HostAddress && x.HostName == y.HostName)).ToList();
                    }
                }


                // cleanup the hyper-v hosts
                var hostList = openIscsiPortsInfo.OpenIscsiPorts.Where(x => x.HostType == HostType.MSHVHostType).GroupBy(x => x.HostAddress);
                OpenIscsiPortsInfo hypervHosts = new OpenIscsiPortsInfo();
                foreach (var iscsiHost in hostList)
                {
                    // The same OpenIscsiPortsInfo object is cleared and refilled for each host.
                    // After this, it holds only the current group's entries.
                    hypervHosts.OpenIscsiPorts.Clear();
                    hypervHosts.OpenIscsiPorts.AddRange(iscsiHost);

                    ServiceReturn res = null;
                    // The agent connection is built from the address and the authentication token
                    // stored in the file, not looked up through connectionManager. That lets
                    // cleanup run from the file's contents alone.
                    BackupAgentConnectionDetails restoreToBackupAgent = new BackupAgentConnectionDetails
                    {
                        ServerAddress = hypervHosts.OpenIscsiPorts[0].HostAddress,
                        Password = hypervHosts.OpenIscsiPorts[0].HostAuthenticationToken
                    };

                    try
                    {
                        backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                        {
                            // The agent returns, through the out parameter, the entries it
                            // actually closed. That result, not the group that was sent, decides
                            // what leaves the list.
                            res = serviceProxy.InstantBootCleanup(string.Empty, hypervHosts, out closedIscsiPort);
                        });

                        // A non-success result is only traced. Any closed entries the agent
                        // reported are still removed below.
                        if (res.ReturnResult != ServiceReturnResult.Success)
                        {
                            Tracer.Trace("An error occurred while cleaning up hyper-v host: " + hypervHosts.OpenIscsiPorts[0].HostAddress, res.ReturnResult, this, "CleanupIscsiPorts");
                        }
                        if (closedIscsiPort != null)
                        {
                            // Unlike the VMware and Proxmox passes, this filter matches on address
                            // alone and ignores host type. Any remaining entry whose address
                            // equals a closed entry's address is dropped.
                            openIscsiPortsInfo.OpenIscsiPorts = openIscsiPortsInfo.OpenIscsiPorts.Where(x => closedIscsiPort.OpenIscsiPorts.All(y => x.HostAddress != y.HostAddress)).ToList();
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace("An error occurred while cleaning up hyper-v host: " + hypervHosts.OpenIscsiPorts[0].HostAddress, e, this, "CleanupIscsiPorts");
                    }
                }

                // Rewrites the protected file with the surviving entries, even when nothing was
                // closed. Entries whose cleanup threw are kept so that a later run can try again.
                protectedDataFileProtector.SerializeAndProtect(openIscsiPortsInfo, providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);
            }
        }

        /// <summary>
        /// Method to get the statuses of all the active Instant Boot sessions from their agents
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void PendingStatusesTimerElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            try
            {
                // Skips this tick while InstantBootGetSessionsData is already running. That method
                // sets the flag for its whole run and clears it in a finally block. If a
                // collection takes longer than 10 s, the ticks that fall during it do no work.
                if (!pendingStatuses)
                {
                    var instantBootSessions = InstantBootGetSessionsData();
                    // The statuses event fires only when at least one session returned data, so
                    // subscribers never get an empty dictionary from the timer.
                    if (instantBootSessions.Any())
                    {
                        OnGetStatusesCompleted(new InstantBootStatusesReadyEventArgs(instantBootSessions));
                    }
                }
            }
            catch (Exception exception)
            {
                Tracer.Trace("Exception while retrieving statuses", exception, this);
            }
        }
        #endregion

        /// <summary>
        /// Runs Start on a thread-pool thread. The delegate itself is passed as the async state so
        /// that StartCallback can call EndInvoke on it. The caller gets the outcome through
        /// InstantBootCallReadyHandler, not a return value.
        /// </summary>
        public void StartAsync(HostBase host, VirtualMachineBase virtualMachine, InstantBootParameters instantBootParameters)
        {
            var del = new StartDelegate(Start);      //Create delegate

            del.BeginInvoke(host, virtualMachine, instantBootParameters, StartCallback, del);        //Call it asynchronously
        }

        /// <summary>
        /// Discards the currently active Instant Boot VM
        /// </summary>
        /// <param name="instantBootSessionId"></param>
        public void DiscardAsync(string instantBootSessionId)
        {
            // Same pattern as StartAsync: Discard runs in the background and DiscardCallback
            // raises the result.
            var del = new ProcessStateDelegate(Discard);      //Create delegate

            del.BeginInvoke(instantBootSessionId, DiscardCallback, del);        //Call it asynchronously
        }

        /// <summary>
        /// Makes the currently active Instant Boot VM live
        /// </summary>
        /// <param name="instantBootSessionId"></param>
        public void MakeLiveAsync(string instantBootSessionId)
        {
            // MakeLive runs in the background, and MakeLiveCallback raises its result through
            // InstantBootCallReadyHandler.
            var del = new ProcessStateDelegate(MakeLive);      //Create delegate

            del.BeginInvoke(instantBootSessionId, MakeLiveCallback, del);        //Call it asynchronously
        }

        public void EndSessionAsync(string instantBootSessionId)
        {
            var del = new ProcessStateDelegate(EndSession);      //Create delegate

            // EndSession runs in the background, and EndSessionCallback reports its result.
            del.BeginInvoke(instantBootSessionId, EndSessionCallback, del);        //Call it asynchronously
        }

        /// <summary>
        /// Only looks at sessions this instance started (instantBootOperations) that match the VM
        /// system ID and the original host's cluster ID, and asks each session's agent for its live
        /// status. A short-term session blocks until it reports Success. A long-term session blocks
        /// until MadePermanent, so a long-term session reporting Success still blocks. Sessions
        /// reported NotFound never block. Any exception, including an agent failure, makes the
        /// method return false.
        /// </summary>
        public bool InstantBootAlreadyActive(string virtualMachineSystemId, string clusterId)
        {
            try
            {
                var activeInstantBootOperations =
                    instantBootOperations.Where(
                        x =>
                            x.Value.OriginalVirtualMachine.VirtualMachineSystemId == virtualMachineSystemId &&
                            x.Value.OriginalHost.ClusterId == clusterId).ToList();

                if (activeInstantBootOperations.Any())
                {
                    foreach (var instantBootOperation in activeInstantBootOperations)
                    {
                        var instantBootSessionId = instantBootOperation.Value.InstantBootSessionId;
                        if (string.IsNullOrWhiteSpace(instantBootSessionId))
                        {
                            // An operation with a blank session ID blocks at once, before any
                            // status is fetched.
                            return true; // this is not an expected scenario at all...
                        }

                        // Each status check contacts the restore host's agent and also writes a
                        // fresh LastUpdated to the stored session record.
                        var instantBootStatus = InstantBootGetSessionStatus(instantBootSessionId);

                        // a session that can no longer be found does not block a new restore
                        if (instantBootStatus != InstantBootStatus.NotFound)
                        {
                            // the session blocks a new instant boot until it reaches
                            // the final state of its instant boot type
                            if ((instantBootStatus != InstantBootStatus.Success && instantBootOperation.Value.InstantBootParameters.InstantBootType == InstantBootType.ShortTerm)
                                || (instantBootStatus != InstantBootStatus.MadePermanent && instantBootOperation.Value.InstantBootParameters.InstantBootType == InstantBootType.LongTerm))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions are traced and end in the false return below, so a failed check does
                // not block a new instant boot.
                Tracer.Trace("Failed", exception, this);
            }
            return false;
        }

        /// <summary>
        /// Loads the stored record, gets the status from the agent through GetInstantBootStatus,
        /// stamps LastUpdated and upserts the record. Only KeyNotFoundException is turned into
        /// NotFound. Any other exception, such as the agent-failure exception thrown by
        /// GetInstantBootStatus, propagates to the caller.
        /// </summary>
        public InstantBootStatus InstantBootGetSessionStatus(string instantBootSessionId)
        {
            try
            {
                var activeInstaBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);
                var iBootStatus = GetInstantBootStatus(activeInstaBoot);
                activeInstaBoot.LastUpdated = DateTime.UtcNow;
                providerFactory.VirtualMachineSummaryProvider.UpsertActiveInstantBoot(activeInstaBoot);
                return iBootStatus.InstantBootStatus;

            }
            catch (KeyNotFoundException)
            {
                return InstantBootStatus.NotFound;
            }
        }

        /// <summary>
        /// Collects data for every stored active session, one agent call per session. A session
        /// whose status call fails is traced and left out, so the result holds only sessions that
        /// answered. A session whose LastUpdated upsert fails afterwards is still included. A
        /// repeated session ID makes Add throw, and that second session is skipped by the
        /// per-session catch.
        /// </summary>
        public Dictionary<string, InstantBootData> InstantBootGetSessionsData()
        {
            // Marks a collection as running so that timer ticks skip. The finally block clears it
            // even if reading the session list throws.
            pendingStatuses = true;
            try
            {
                var instantBootSessions = new Dictionary<string, InstantBootData>();

                var currentInstantBoots = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoots();
                foreach (var instantBootSession in currentInstantBoots)
                {
                    try
                    {
                        var instantBootData = GetInstantBootStatus(instantBootSession);
                        instantBootSessions.Add(instantBootSession.Id, instantBootData);
                        try
                        {
                            instantBootSession.LastUpdated = DateTime.UtcNow;
                            providerFactory.VirtualMachineSummaryProvider.UpsertActiveInstantBoot(instantBootSession);
                        }
                        catch (Exception e)
                        {
                            Tracer.Warn("Failed to upsert instant boot session: " + instantBootSession.Id, e, this);
                        }
                    }

                    catch (Exception exception)
                    {
                        Tracer.Warn("Failed to get status for instant boot session: " + instantBootSession.Id, exception,
                            this);
                    }
                }

                return instantBootSessions;
            }

            finally
            {
                pendingStatuses = false;
            }
        }

        /// <summary>
        /// Returns the Instant Boot Status for a given activeInstantBoot
        /// </summary>
        /// <param name="instantBoot"></param>
        /// <returns></returns>
        private InstantBootData GetInstantBootStatus(ActiveInstantBoot instantBoot)
        {
            // Resolves the restore host's agent from connectionManager by RestoredHostId, asks for
            // the session data, and returns what the agent put in the out parameter.
            IServiceConnectionDetails restoreToBackupAgent = connectionManager.GetConnectionByHostId(instantBoot.RestoredHostId);

            InstantBootData instantBootData = null;
            backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
            {
                if (serviceProxy.InstantBootGetSessionData(string.Empty, instantBoot.Id, out instantBootData).ReturnResult != ServiceReturnResult.Success)
                {
                    // A non-success agent result becomes an exception carrying the error code.
                    // InstantBootGetSessionsData and InstantBootAlreadyActive catch it.
                    // InstantBootGetSessionStatus lets it through.
                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_001");
                }
            });

            return instantBootData;
        }

        /// <summary>
        /// Runs the Start processes asynchronously.
        /// </summary>
        /// <param name="host"></param>
        /// <param name="virtualMachine"></param>
        /// <param name="instantBootParameters"></param>
        /// <returns></returns>
        private InstantBootCallReadySerializable Start(HostBase host, VirtualMachineBase virtualMachine, InstantBootParameters instantBootParameters)
        {
            // Stays empty until the agent returns a session ID. Every failure before that point
            // reports an empty session ID through HandleCallReadyException.
            var instantBootSessionId = string.Empty;
            // The restore host's agent connection is resolved once and used for every agent call
            // in this method. The Proxmox operating-system check is the exception: it goes over
            // SSH.
            var restoreToBackupAgent = connectionManager.GetConnectionByHostId(instantBootParameters.RestoreToHost.ID);

            try // add new session state to store track it and handle callreadies if not on stage yet
            {
                var restoreToHostType = HostOperatingSystemType.Unknown;
                // Host operating system detection by host type: VMware through the environment
                // provider, Proxmox over SSH with the host's stored credentials, and every other
                // type through the agent with a minimum-version check. Only the agent path rejects
                // old versions.
                if (instantBootParameters.RestoreToHost.HostType == HostType.VMwareHostType)
                {
                    restoreToHostType = providerFactory.GetVmwareHostEnvironmentProvider(logProvider).GetOperatingSystem(instantBootParameters.RestoreToHost);
                }
                else if (instantBootParameters.RestoreToHost.HostType == HostType.ProxmoxHostType)
                {
                    var pveHost = instantBootParameters.RestoreToHost;
                    // Proxmox hosts are expected to carry a UserAccountCredential. Any other
                    // credential type makes the cast throw InvalidCastException, which the outer
                    // catch turns into a failed result.
                    var credentials = (UserAccountCredential)pveHost.Credentials;
                    using (var eng = new EnvironmentOpera(
                        new PasswordConnectionInfo(
                            pveHost.HostAddress,
                            pveHost.HostPorts.FirstOrDefault(),
                            credentials.Username,
                            credentials.Password),
                        OperaHelper.ProxmoxOptions,
                        null))
                    {
                        // The Proxmox version out value is not used. Only the operating system
                        // type is kept and stored in the session record.
                        restoreToHostType = eng.GetOperatingSystem(out var pveVer, SshCommandProfile.ReasonableSync);
                    }
                }
                else
                {
                    ServiceReturn resOsType = null;
                    backupAgentProxyHelper.OpenConnection(restoreToBackupAgent,
                        serviceProxy =>
                            resOsType = serviceProxy.GetOperatingSystem(string.Empty,
                                instantBootParameters.RestoreToHost,
                                out restoreToHostType));

                    // A failed operating-system query stops the start with error code 027 before
                    // any port is chosen.
                    if (resOsType.ReturnResult != ServiceReturnResult.Success)
                    {
                        Tracer.Trace("Could not retrieve host operating system of sub agent", this);
                        throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_027");
                    }

                    // This relies on the enum order: every value at or below WindowsServer2008R2 is
                    // rejected.
                    if (restoreToHostType <= HostOperatingSystemType.WindowsServer2008R2)
                    {
                        Tracer.Trace(
                            "Instant boot is not supported on 2008R2 or earlier OSs", this);
                        throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_026");
                    }
                }

                // When the flag is set, the master encryption key read from configuration replaces
                // whatever key the parameters carried. The config unit of work is disposed as soon
                // as the key has been read.
                if (instantBootParameters.LoadDecryptionKeyFromConfig)
                {
                    using (var configUow = providerFactory.Config.GetConfigUow(true))
                    {
                        instantBootParameters.DecryptionKey = configUow.MasterEncryptionKeys.Get().Key;
                    }
                }
                else
                {
                    instantBootParameters.DecryptionKey = instantBootParameters.DecryptionKey;
                }

                // All three results are set inside one agent connection, and later results stay
                // null when an earlier step fails. The checks below run in dependency order so
                // that a null result is never read. For example, if res1 and res2 succeed but no
                // port is free on both sides, the usablePorts check throws code 012 before res3,
                // which is still null, is examined.
                ServiceReturn res1 = null, res2 = null, res3 = null;
                var subAgentInstantBootSessionId = string.Empty;
                var openClientPorts = new List<int>();
                var usablePorts = new List<int>();
                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    // First step: asks the agent which client-side ports in 36200–36220 are free.
                    // The target-port query and the session start run only if this succeeds.
                    res1 = serviceProxy.GetOpenPorts(instantBootParameters.RestoreToHost.AuthenticationToken, instantBootParameters.RestoreToHost, IscsiMinimumPort, IscsiMaximumPort, out openClientPorts);
                    if (res1.ReturnResult == ServiceReturnResult.Success)
                    {
                        int[] openIscsiTargetPorts;
                        // Asks which of the 21 candidate ports are free as iSCSI target ports. The
                        // parameters passed here do not yet contain a chosen port.
                        res2 = serviceProxy.InstantBootGetOpenIscsiTargetPorts(instantBootParameters.RestoreToHost.AuthenticationToken, instantBootParameters, Enumerable.Range(IscsiMinimumPort, IscsiMaximumPort - IscsiMinimumPort + 1).ToArray(), out openIscsiTargetPorts);
                        if (res2.ReturnResult == ServiceReturnResult.Success)
                        {
                            if (openClientPorts != null && openClientPorts.Any() && openIscsiTargetPorts != null && openIscsiTargetPorts.Any())
                            {
                                // The usable ports are those free on both sides, and the first one
                                // is chosen. For example, client {36201, 36205} and target {36205,
                                // 36210} intersect to {36205}, so 36205 is used.
                                usablePorts = openClientPorts.Intersect(openIscsiTargetPorts).ToList();
                                if (usablePorts.Any())
                                {
                                    // The chosen port is written into the parameters before the
                                    // session starts, so the agent's session uses it. It is also
                                    // recorded later in the open-ports file and in the job's
                                    // operation parameters.
                                    instantBootParameters.ISCSIPort = usablePorts.First();
                                    res3 = serviceProxy.InstantBootStartSession(string.Empty, instantBootParameters, out subAgentInstantBootSessionId);
                                }
                            }
                            else
                            {
                                // This branch only traces which side had no ports. usablePorts
                                // stays empty, so the check further down throws code 012.
                                if (openClientPorts == null || !openClientPorts.Any())
                                {
                                    Tracer.Trace(string.Format("Client port in the range: {0} and {1} not found", IscsiMinimumPort,
                                        IscsiMaximumPort), this, "Start");
                                }
                                if (openIscsiTargetPorts == null || !openIscsiTargetPorts.Any())
                                {
                                    Tracer.Trace(string.Format("ISCSI target port in the range: {0} and {1} not found", IscsiMinimumPort,
                                        IscsiMaximumPort), this, "Start");
                                }
                            }
                        }
                    }
                });

                if (res1.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace(
                        string.Format("An open client port between the range: {0} and {1} was not found. Return Result: {2}",
                            IscsiMinimumPort, IscsiMaximumPort, res1.ReturnResult), this);
                    // Error codes carry their arguments after "|^|" separators. This one becomes
                    // "ALTERR_INSTANTBOOTMANAGERPROVIDER_011|^|36200|^|36220".
                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_011" + "|^|" + IscsiMinimumPort + "|^|" + IscsiMaximumPort);
                }

                if (res2.ReturnResult != ServiceReturnResult.Success)
                {
                    // When the agent reports code ALTERR_INSTANTBOOT_HYPERV_050, that code is
                    // rethrown unchanged instead of the generic 023, so the caller sees the
                    // specific cause.
                    if (res2.ReturnMessage.Items.Any(x => x.ErrorCode == "ALTERR_INSTANTBOOT_HYPERV_050"))
                    {
                        Tracer.Trace(
                            "The iSCSI initiator service is not running", this);
                        throw new Exception("ALTERR_INSTANTBOOT_HYPERV_050");
                    }

                    Tracer.Trace(
                        string.Format("An open iscsi target port between the range: {0} and {1} was not found. Return Result: {2}",
                            IscsiMinimumPort, IscsiMaximumPort, res2.ReturnResult), this);
                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_023" + "|^|" + IscsiMinimumPort + "|^|" + IscsiMaximumPort);
                }

                if (!usablePorts.Any())
                {
                    Tracer.Trace(
                       string.Format("An open port between the range: {0} and {1} was not found",
                           IscsiMinimumPort, IscsiMaximumPort), this);
                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_012" + "|^|" + IscsiMinimumPort + "|^|" + IscsiMaximumPort);
                }

                if (res3.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace(string.Format("Instant Boot Session could not be started. Return Result:{0}", res3.ReturnResult), this);
                    // The session ID is still empty here, because the agent's ID is only taken
                    // further down.
                    return HandleCallReadyException(instantBootSessionId, host.ClusterId, virtualMachine.VirtualMachineSystemId, res3.ReturnMessage);
                }

                #region Add Active Session

                // From here on, the ID the agent assigned identifies the session in the store, the
                // in-memory dictionaries, the open-ports file and every later agent call.
                instantBootSessionId = subAgentInstantBootSessionId;

                // The stored record holds everything the later operations need without the
                // in-memory state. Discard, MakeLive, EndSession, IsRetryable and status polling
                // find the agent through RestoredHostId. Retry connects with RestoredHostAddress
                // and RestoredHostAuthToken.
                var activeInstantBoot = new ActiveInstantBoot
                {
                    Id = instantBootSessionId,
                    OriginalHostId = host.ID,
                    OriginalHostName = host.HostName,
                    OriginalHostType = host.HostType,
                    OriginalHostLabel = host.HostLabel,
                    InstantBootType = instantBootParameters.InstantBootType,
                    OriginalClusterId = host.ClusterId,
                    OriginalVmSystemId = virtualMachine.VirtualMachineSystemId,
                    OriginalVirtualMachineName = virtualMachine.VirtualMachineName,
                    RestoredHostId = instantBootParameters.RestoreToHost.ID,
                    RestoredHostName = instantBootParameters.RestoreToHost.HostName,
                    RestoredHostAddress = instantBootParameters.RestoreToHost.HostAddress,
                    RestoredHostAuthToken = instantBootParameters.RestoreToHost.AuthenticationToken,
                    RestoredHostOsType = restoreToHostType,
                    RestoredVirtualMachineName = instantBootParameters.NewRestoreVmName,
                    RestoredMainRestorePath = instantBootParameters.MainRestorePath,
                    RestoredVhdRestorePath = instantBootParameters.VhdRestorePath,
                    RestoredDatastoreName = instantBootParameters.DataStoreName,
                    LastUpdated = DateTime.UtcNow
                };

                // The record is stored before the VM is started. If InstantBootStartVm then fails,
                // HandleCallReadyException finds the record and attaches the error to it.
                providerFactory.VirtualMachineSummaryProvider.UpsertActiveInstantBoot(activeInstantBoot);
                
                // The session ID is written back into the parameters, which are stored with the
                // operation and reused as the job's operation parameters.
                instantBootParameters.InstantBootSessionId = instantBootSessionId;

                // Dictionary.Add throws if this session ID is already present. The outer catch
                // turns that into a failed result.
                instantBootOperations.Add(instantBootSessionId, new InstantBootOperation
                {
                    InstantBootSessionId = instantBootSessionId,
                    InstantBootParameters = instantBootParameters,
                    OriginalHost = host,
                    OriginalVirtualMachine = virtualMachine,
                });

                OpenIscsiPortsInfo openIscsiPortsInfo;
                // Reads the existing protected list, or starts an empty one if the file is
                // missing, so earlier sessions' entries are kept when the new entry is appended.
                if (FileOp.Exists(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts))
                {
                    openIscsiPortsInfo = protectedDataFileProtector.UnprotectAndDeserialize<OpenIscsiPortsInfo>(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);
                }
                else
                {
                    openIscsiPortsInfo = new OpenIscsiPortsInfo();
                }

                // The entry holds everything CleanupIscsiPorts needs after a restart: host
                // identity and type, agent token, chosen port, host ports (an empty list when none
                // are set), connect address and credentials.
                var openIscsiPort = new OpenIscsiPort
                {
                    SessionId = instantBootSessionId,
                    HostName = instantBootParameters.RestoreToHost.HostName,
                    HostType = instantBootParameters.RestoreToHost.HostType,
                    HostAddress = instantBootParameters.RestoreToHost.HostAddress,
                    HostAuthenticationToken = instantBootParameters.RestoreToHost.AuthenticationToken,
                    IscsiPort = instantBootParameters.ISCSIPort,
                    HostPorts = (instantBootParameters.RestoreToHost.HostPorts != null && instantBootParameters.RestoreToHost.HostPorts.Any() ? instantBootParameters.RestoreToHost.HostPorts.ToList() : new List<int>())
                };
                switch (instantBootParameters.RestoreToHost.HostType)
                {
                    // For Hyper-V the iSCSI address is the loopback address. VMware and Proxmox
                    // ask their checkers for the local address, and only the VMware entry also
                    // stores the SSO settings. Any other host type throws NotSupportedException,
                    // which the outer catch reports as a failure.
                    case HostType.MSHVHostType:
                        openIscsiPort.IpAddress = "127.0.0.1";
                        break;
                    case HostType.VMwareHostType:
                        openIscsiPort.IpAddress = providerFactory.VmwareBootFromBackupIscsiCheck().LocalIPAddress(null);
                        openIscsiPort.SsoAddress = instantBootParameters.RestoreToHost.SsoAddress;
                        openIscsiPort.SsoUseDefaultCertificate = instantBootParameters.RestoreToHost.SsoUseDefaultCertificate;
                        openIscsiPort.SsoCertificatePath = instantBootParameters.RestoreToHost.SsoCertificatePath;
                        openIscsiPort.SsoCertificatePrivateKeyPassword = instantBootParameters.RestoreToHost.SsoCertificatePrivateKeyPassword;
                        break;
                    case HostType.ProxmoxHostType:
                        openIscsiPort.IpAddress = providerFactory.ProxmoxBootFromBackupIscsiCheck().LocalIPAddress(instantBootParameters.RestoreToHost);
                        break;
                    default:
                        throw new NotSupportedException();
                }
                var credential = instantBootParameters.RestoreToHost.Credentials;
                // Credentials are optional. Without them the entry has no username or password.
                // UserAccount and Network credentials are copied, with a domain for Network, and
                // any other credential type throws NotSupportedException.
                if (credential != null)
                {
                    switch (credential.CredentialType)
                    {
                        case CredentialTypes.UserAccount:
                            var userAccountCredential = (UserAccountCredential)instantBootParameters.RestoreToHost.Credentials;
                            openIscsiPort.HostUsername = userAccountCredential.Username;
                            openIscsiPort.HostPassword = userAccountCredential.Password;
                            break;
                        case CredentialTypes.Network:
                            var networkCredential = (NetworkCredential)instantBootParameters.RestoreToHost.Credentials;
                            openIscsiPort.HostUsername = networkCredential.Username;
                            openIscsiPort.HostPassword = networkCredential.Password;
                            openIscsiPort.HostDomain = networkCredential.Domain;
                            break;
                        default:
                            throw new NotSupportedException();
                    }
                }

                openIscsiPortsInfo.OpenIscsiPorts.Add(openIscsiPort);
                // The file is written before the VM is started, so a crash after this point still
                // leaves the port listed for startup cleanup.
                protectedDataFileProtector.SerializeAndProtect(openIscsiPortsInfo, providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);

                #endregion


                #region Start Instant Boot Session

                ServiceReturn res = null;
                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    // The session was created by InstantBootStartSession. This separate call boots
                    // the VM inside it.
                    res = serviceProxy.InstantBootStartVm(string.Empty, instantBootSessionId);

                });

                if (res.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace("HyperV Session could not be started - Removing Open ISCSI Port from the list", this);
                    // When the VM fails to start, its entry is removed and the file rewritten, so
                    // startup cleanup does not act on this port. The stored session record stays
                    // and gets the error attached.
                    openIscsiPortsInfo.OpenIscsiPorts.Remove(openIscsiPort);
                    protectedDataFileProtector.SerializeAndProtect(openIscsiPortsInfo, providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);
                    Tracer.Trace("HyperV Open ISCSI Port removed", this);

                    return HandleCallReadyException(instantBootSessionId, host.ClusterId, virtualMachine.VirtualMachineSystemId, res.ReturnMessage);
                }

                #endregion Start Instant Boot Session

                #region Create Session Job

                // Only short-term sessions get a session job. Long-term sessions never get an
                // entry in sessionJobs, so Retry fails for them with code 022.
                if (activeInstantBoot.InstantBootType == InstantBootType.ShortTerm)
                {
                    // The job is filled from the operation just added to instantBootOperations.
                    // Its OperationParameters is that same parameters object, which includes the
                    // chosen port, the session ID and the decryption key.
                    var jobToSend = new Job
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostId = instantBootOperations[instantBootSessionId].OriginalHost.ID,
                        HostName = instantBootOperations[instantBootSessionId].OriginalHost.HostName,
                        HostLabel = instantBootOperations[instantBootSessionId].OriginalHost.HostLabel,
                        ClusterId = instantBootOperations[instantBootSessionId].OriginalHost.ClusterId,
                        VirtualMachineSystemId = instantBootOperations[instantBootSessionId].OriginalVirtualMachine.VirtualMachineSystemId,
                        VirtualMachineDbId = instantBootOperations[instantBootSessionId].OriginalVirtualMachine.ID,
                        VmName = instantBootOperations[instantBootSessionId].OriginalVirtualMachine.VirtualMachineName,
                        JobType = new JobType() { OperationType = JobOperationType.StartInstantBoot },
                        HostType = instantBootOperations[instantBootSessionId].OriginalHost.HostType,
                            TriggerType = TriggerType.CustomByOperator,
                        ScheduledTime = null,
                        OperationTime = DateTime.Now,
                        OperationParameters = instantBootOperations[instantBootSessionId].InstantBootParameters,
                        CustomerId = instantBootOperations[instantBootSessionId].InstantBootParameters.CustomerId
                    };

                    // this is a required step because VMB agent deletes 
                    // the job once it is sucessfully completed
                    var copiedJob = jobToSend.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                    // The agent gets the copy with a new ID, while jobToSend itself is stored in
                    // sessionJobs below. Retry later copies from the stored job.
                    ServiceReturn addJobResult = null;
                    backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                    {
                        addJobResult = serviceProxy.AddJob(copiedJob);
                    });

                    // WarningJobsExist counts as accepted. A null result, meaning the call set
                    // nothing, also passes this check.
                    if (addJobResult != null && addJobResult.ReturnResult != ServiceReturnResult.Success &&
                        addJobResult.ReturnResult != ServiceReturnResult.WarningJobsExist)
                    {
                        Tracer.Trace("Operation could not be sent", this);
                        throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_021");
                    }

                    // Adds or overwrites the entry under the lock. Either way the session ends up
                    // mapped to the job just sent.
                    lock (sessionJobs)
                    {
                        if (!sessionJobs.ContainsKey(instantBootSessionId))
                        {
                            sessionJobs.Add(instantBootSessionId, jobToSend);
                            Tracer.Trace("Added Session Job for Session ID " + instantBootSessionId, this);
                        }
                        else
                        {
                            sessionJobs[instantBootSessionId] = jobToSend;
                            Tracer.Trace("Updated Session Job for Session ID " + instantBootSessionId, this);
                        }
                    }
                }

                #endregion

                // Success result. StartCallback copies its fields into the
                // InstantBootCallReadyEventArgs.
                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    ClusterId = host.ClusterId,
                    VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId,
                    Success = true
                };
            }
            catch (Exception exception)
            {
                // Any exception becomes a failed result with an error message built from it. The
                // session ID is empty if the failure happened before the agent's ID was taken.
                Tracer.Trace("Exception while starting instant boot", exception, this);
                return HandleCallReadyException(instantBootSessionId, host.ClusterId, virtualMachine.VirtualMachineSystemId,
                               ErrorMessageHandler.BuildFromException(DateTime.Now, exception, String.Empty,
                               ErrorMessageOperationType.StartInstantBoot, ErrorMessageSeverity.Error));
            }
        }


        /// <summary>
        /// Discards the active instant Boot session and removes it from the database
        /// </summary>
        /// <param name="instantBootSessionId"></param>
        /// <returns></returns>
        private InstantBootCallReadySerializable Discard(string instantBootSessionId)
        {
            // A blank record, so that the catch block can still read OriginalClusterId and
            // OriginalVmSystemId, which are null here, when the lookup itself fails.
            ActiveInstantBoot activeInstantBoot = new ActiveInstantBoot();
            try
            {
                // The port list is read before any agent call, so the entry can be removed inside
                // the agent connection as soon as the discard succeeds.
                var openIscsiPortsInfo = FileOp.Exists(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts) ? protectedDataFileProtector.UnprotectAndDeserialize<OpenIscsiPortsInfo>(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts) : new OpenIscsiPortsInfo();

                activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);

                ServiceReturn res1 = null, res2 = null;
                var restoreToBackupAgent = connectionManager.GetConnectionByHostId(activeInstantBoot.RestoredHostId);
                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    // Discards the VM, and only on success removes the session's port entry
                    // (session IDs compared case-insensitively). The session is then ended whether
                    // or not the discard worked.
                    res1 = serviceProxy.InstantBootDiscardVm(instantBootSessionId);
                    if (res1.ReturnResult == ServiceReturnResult.Success)
                    {
                        var openIscsiPort =
                            openIscsiPortsInfo.OpenIscsiPorts.FirstOrDefault(
                                x => x.SessionId.Equals(instantBootSessionId, StringComparison.OrdinalIgnoreCase));
                        if (openIscsiPort != null)
                        {
                            openIscsiPortsInfo.OpenIscsiPorts.Remove(openIscsiPort);
                            protectedDataFileProtector.SerializeAndProtect(openIscsiPortsInfo, providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);
                            Tracer.Trace("Removed Open ISCSI Port for Session ID: " + instantBootSessionId, this, "Discard");
                        }
                    }
                    res2 = serviceProxy.InstantBootEndSession(instantBootSessionId);
                });

                // A failed discard is only traced. The returned outcome is decided by the
                // end-session result below.
                if (res1.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace("HyperV Session " + instantBootSessionId + " could not be discarded", this);
                }
                // If ending the session fails, the result is a failure and the session job and
                // stored record are left in place.
                if (res2.ReturnResult != ServiceReturnResult.Success)
                {
                    return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res2.ReturnMessage);
                }
                // remove session job and active ib models
                lock (sessionJobs)
                {
                    if (sessionJobs.ContainsKey(instantBootSessionId))
                    {
                        sessionJobs.Remove(instantBootSessionId);
                        Tracer.Trace("Removed Session Job for Session ID " + instantBootSessionId, this, "Discard");
                    }
                }
                // The stored record is deleted only after the agent has ended the session.
                providerFactory.VirtualMachineSummaryProvider.DeleteActiveInstantBoot(instantBootSessionId);

                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    ClusterId = activeInstantBoot.OriginalClusterId,
                    VirtualMachineSystemId = activeInstantBoot.OriginalVmSystemId,
                    Success = true,
                };
            }
            catch (Exception exception)
            {
                Tracer.Trace("Exception while discarding", exception, this);
                return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId,
                               ErrorMessageHandler.BuildFromException(DateTime.Now, exception, String.Empty,
                               ErrorMessageOperationType.StartInstantBoot, ErrorMessageSeverity.Error));
            }
        }

        /// <summary>
        /// Converts the active instant Boot session to permanent and removes it from the database
        /// </summary>
        /// <param name="instantBootSessionId"></param>
        /// <returns></returns>
        private InstantBootCallReadySerializable MakeLive(string instantBootSessionId)
        {
            // Blank record for the same reason as in Discard: the catch can report null IDs if the
            // lookup fails.
            ActiveInstantBoot activeInstantBoot = new ActiveInstantBoot();
            try
            {
                var openIscsiPortsInfo = FileOp.Exists(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts) ? protectedDataFileProtector.UnprotectAndDeserialize<OpenIscsiPortsInfo>(providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts) : new OpenIscsiPortsInfo();

                activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);

                ServiceReturn res1 = null, res2 = null, res3 = null;
                var restoreToBackupAgent = connectionManager.GetConnectionByHostId(activeInstantBoot.RestoredHostId);

                var shutdownSuccess = false;

                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    // Asks the agent to shut the VM down. The out flag tells apart a graceful
                    // shutdown from one that did not complete, which is then followed by waiting
                    // for power-off.
                    res1 = serviceProxy.InstantBootShutdownVm(string.Empty, instantBootSessionId, out shutdownSuccess);
                });

                // A failed shutdown call ends MakeLive with a failure before anything is made
                // live.
                if (res1.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace("Call to shutdown VM failed, Session Id: " + instantBootSessionId, this);
                    return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res1.ReturnMessage);
                }
                else if (shutdownSuccess)
                {
                    Tracer.Trace("Shutdown for Session Id " + instantBootSessionId + " success", this);
                }
                else
                {
                    Tracer.Trace("Shutdown not successful, will power off VM, session id : " + instantBootSessionId, this);

                    // Queues a shutdown-failure callback before the long wait, so listeners learn
                    // that the graceful shutdown did not complete while the VM is powered off.
                    providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.InstantBootShutdown, new InstantBootShutdownCallback { ShutdownFailure = true }));

                    backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                    {
                        // Waits for the VM to power off, using the long-operation timeout type. A
                        // failure ends MakeLive before the make-live step.
                        res1 = serviceProxy.InstantBootWaitForPowerOffVm(string.Empty, instantBootSessionId);
                    }, null, ServiceTimeoutType.LongOperation);
                    if (res1.ReturnResult != ServiceReturnResult.Success)
                    {
                        Tracer.Trace("Call to wait for VM Power off failed", this);
                        return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res1.ReturnMessage);
                    }
                }


                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    Tracer.Trace("Making VM Live for Session Id : " + instantBootSessionId, this, "MakeLive");
                    // Makes the VM permanent. On success the session's port entry is removed from
                    // the protected file. The session is then ended whether or not the make-live
                    // call succeeded.
                    res2 = serviceProxy.InstantBootMakeLiveVm(string.Empty, instantBootSessionId);
                    if (res2.ReturnResult == ServiceReturnResult.Success)
                    {
                        var openIscsiPort =
                            openIscsiPortsInfo.OpenIscsiPorts.FirstOrDefault(
                                x => x.SessionId.Equals(instantBootSessionId, StringComparison.OrdinalIgnoreCase));
                        if (openIscsiPort != null)
                        {
                            openIscsiPortsInfo.OpenIscsiPorts.Remove(openIscsiPort);
                            protectedDataFileProtector.SerializeAndProtect(openIscsiPortsInfo, providerFactory.ProfileFolderProvider.InstantBootOpenIscsiPorts);
                            Tracer.Trace("Removed Open ISCSI Port for Session ID: " + instantBootSessionId, this, "MakeLive");
                        }
                    }

                    Tracer.Trace("Ending session " + instantBootSessionId, this, "MakeLive");
                    res3 = serviceProxy.InstantBootEndSession(instantBootSessionId);
                });

                // A failure of either the make-live call or the end-session call returns a failed
                // result carrying the make-live call's message. The session job and stored record
                // are kept.
                if (res2.ReturnResult != ServiceReturnResult.Success || res3.ReturnResult != ServiceReturnResult.Success)
                {
                    return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res2.ReturnMessage);
                }
               
                if (res3.ReturnResult != ServiceReturnResult.Success)
                {
                    return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res3.ReturnMessage);
                }

                // remove session job and active ib models
                lock (sessionJobs)
                {
                    if (sessionJobs.ContainsKey(instantBootSessionId))
                    {
                        sessionJobs.Remove(instantBootSessionId);
                        Tracer.Trace("Removed Session Job for Session ID " + instantBootSessionId, this, "MakeLive");
                    }
                }
                // The record is removed only after both make-live and end-session succeeded. At
                // that point the session job has already been dropped above.
                providerFactory.VirtualMachineSummaryProvider.DeleteActiveInstantBoot(instantBootSessionId);

                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    ClusterId = activeInstantBoot.OriginalClusterId,
                    VirtualMachineSystemId = activeInstantBoot.OriginalVmSystemId,
                    Success = true,
                };
            }
            catch (Exception exception)
            {
                Tracer.Trace("Exception while making live", exception, this);
                return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId,
                               ErrorMessageHandler.BuildFromException(DateTime.Now, exception, String.Empty,
                               ErrorMessageOperationType.StartInstantBoot, ErrorMessageSeverity.Error));
            }
        }

        /// <summary>
        /// Asks the restore host's agent whether the session can be retried. A failed agent call or
        /// any exception gives false, so the result is true only when the agent confirms it.
        /// </summary>
        public bool IsRetryable(string instantBootSessionId)
        {
            try
            {
                var activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);

                var isRetryable = false;
                ServiceReturn subAgentResult = null;
                var restoreToBackupAgent = connectionManager.GetConnectionByHostId(activeInstantBoot.RestoredHostId);
                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    subAgentResult = serviceProxy.InstantBootIsRetryable(string.Empty, instantBootSessionId, out isRetryable);
                });

                if (subAgentResult.ReturnResult != ServiceReturnResult.Success)
                {

                    Tracer.Trace("Exception while checking whether operation is retryable", this);

                    return false;
                }

                Tracer.Trace(string.Format("Retryable: {0}", isRetryable), this);

                return isRetryable;
            }
            catch (Exception exception)
            {
                Tracer.Trace("Exception while checking if operation is retryable", exception, this);
                return false;
            }
        }

        /// <summary>
        /// Retries a session in steps: the agent must confirm it is retryable, then it cleans up
        /// for the retry, then a new copy of the stored session job is sent. Every failure,
        /// including the coded ones thrown here, is rethrown as code 020 with the original
        /// exception as inner exception.
        /// </summary>
        public void Retry(string instantBootSessionId)
        {
            try
            {
                var activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);

                var isRetryable = false;
                ServiceReturn subAgentResult = null;
                var restoreToBackupAgent = connectionManager.GetConnectionByHostId(activeInstantBoot.RestoredHostId);
                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    subAgentResult = serviceProxy.InstantBootIsRetryable(string.Empty, instantBootSessionId, out isRetryable);
                });

                // A failed agent call and a not-retryable answer both stop the retry with code
                // 017, before any cleanup runs.
                if (subAgentResult.ReturnResult != ServiceReturnResult.Success || !isRetryable)
                {
                    Tracer.Trace("Operation is not retryable", this);
                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_017");
                }

                Tracer.Trace("Cleaning up for Retry", this);

                backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                {
                    subAgentResult = serviceProxy.InstantBootCleanupForRetry(string.Empty, instantBootSessionId);
                });

                // If the agent's cleanup fails, the retry stops with code 019 and no job is sent.
                if (subAgentResult.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Trace("Cleanup failed", this);

                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_019");
                }

                Tracer.Trace("Cleanup done", this);

                Job job;

                lock (sessionJobs)
                {
                    // Without a stored session job there is nothing to resend. This is always the
                    // case for long-term sessions and for sessions started before a restart, and
                    // it stops the retry with code 022.
                    if (!sessionJobs.ContainsKey(instantBootSessionId))
                    {
                        Tracer.Trace("Cannot retry without a set Job Group", this);
                        throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_022");
                    }

                    job = sessionJobs[instantBootSessionId];

                    Tracer.Trace("Existing Session Job found", this);
                }

                Tracer.Trace("Creating a copy of the Job Group", this);

                var jobGroupToSend = new JobGroup
                {
                    ID = Guid.NewGuid().ToString(),
                    JobList = new List<Job>(),
                    LastProcessAttempt = null
                };

                // Each retry sends a copy with a fresh job ID. The stored job is the one sent last
                // time, so each attempt copies from the latest.
                var retryJob = job.CopyBasicJobDetailsAsNewJobIdForRetryPurposes();
                jobGroupToSend.JobList.Add(retryJob);

                Tracer.Trace("Sending retry job", this);

                // Connection details come from the address and token stored on the session record,
                // not from connectionManager.
                var backupAgentConnectionDetails = new BackupAgentConnectionDetails
                {
                    ServerAddress = activeInstantBoot.RestoredHostAddress,
                    Password = activeInstantBoot.RestoredHostAuthToken
                };

                ServiceReturn addJobResult = null;

                backupAgentProxyHelper.OpenConnection(backupAgentConnectionDetails,
                    serviceProxy => { addJobResult = serviceProxy.AddJob(retryJob); });

                // As in Start, WarningJobsExist and a null result are both accepted. Any other
                // non-success stops with code 021.
                if (addJobResult != null && addJobResult.ReturnResult != ServiceReturnResult.Success &&
                    addJobResult.ReturnResult != ServiceReturnResult.WarningJobsExist)
                {
                    Tracer.Trace("Operation could not be sent", this);

                    throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_021");
                }

                lock (sessionJobs)
                {
                    // The stored job becomes the copy just sent, so the next retry copies from it.
                    sessionJobs[instantBootSessionId] = retryJob;
                }
            }
            catch (Exception exception)
            {
                Tracer.Trace("Exception while retrying job", exception, this);
                throw new Exception("ALTERR_INSTANTBOOTMANAGERPROVIDER_020", exception);
            }
        }

        /// <summary>
        /// Ends a session on its agent and deletes its stored record. An agent call that returns
        /// non-success produces a failed result and keeps the record. An exception in that call is
        /// only traced, and the record is deleted anyway and success is reported. If the record
        /// cannot be loaded, the outer catch reports failure with null cluster and VM IDs.
        /// </summary>
        private InstantBootCallReadySerializable EndSession(string instantBootSessionId)
        {
            var activeInstantBoot = new ActiveInstantBoot();

            try
            {
                activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);

                try
                {
                    // The session job is removed before the agent is contacted, so it is gone even
                    // when ending the session fails afterwards.
                    lock (sessionJobs)
                    {
                        if (sessionJobs.ContainsKey(instantBootSessionId))
                        {
                            sessionJobs.Remove(instantBootSessionId);
                            Tracer.Trace("Removed Session Job for Session ID " + instantBootSessionId, this, "EndSession");
                        }
                    }

                    ServiceReturn res = null;
                    var restoreToBackupAgent = connectionManager.GetConnectionByHostId(activeInstantBoot.RestoredHostId);
                    backupAgentProxyHelper.OpenConnection(restoreToBackupAgent, serviceProxy =>
                    {
                        res = serviceProxy.InstantBootEndSession(instantBootSessionId);
                    });

                    if (res.ReturnResult != ServiceReturnResult.Success)
                    {
                        return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId, activeInstantBoot.OriginalVmSystemId, res.ReturnMessage);
                    }
                }
                catch (Exception e)
                {
                    // Swallowed on purpose: a connection or agent exception does not stop the
                    // record deletion and success result that follow.
                    Tracer.Trace("Could not end instant boot session: " + instantBootSessionId, e, this);
                }

                providerFactory.VirtualMachineSummaryProvider.DeleteActiveInstantBoot(instantBootSessionId);

                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    ClusterId = activeInstantBoot.OriginalClusterId,
                    VirtualMachineSystemId = activeInstantBoot.OriginalVmSystemId,
                    Success = true,
                };
            }

            catch (Exception exception)
            {
                return HandleCallReadyException(instantBootSessionId, activeInstantBoot.OriginalClusterId,
                    activeInstantBoot.OriginalVmSystemId,
                    ErrorMessageHandler.BuildFromException(DateTime.Now, exception, string.Empty,
                        ErrorMessageOperationType.StartInstantBoot, ErrorMessageSeverity.Error));
            }
        }

        #region Service Handler Operation Callbacks / Events

        /// <summary>
        /// Records the error on the active instant boot session and builds a failed call result
        /// </summary>
        /// <param name="instantBootSessionId"></param>
        /// <param name="clusterId"></param>
        /// <param name="virtualMachineSystemId"></param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private InstantBootCallReadySerializable HandleCallReadyException(string instantBootSessionId, string clusterId, string virtualMachineSystemId, ErrorMessage errorMessage)
        {
            // Replaces the session's stored error list with this single message. It returns the
            // same failed result whether or not that store update works, so callers always get
            // Success = false with the given IDs and message.
            try
            {
                var activeInstantBoot = providerFactory.VirtualMachineSummaryProvider.GetActiveInstantBoot(instantBootSessionId);
                // A null record is skipped rather than updated. A lookup that throws, for example
                // when Start fails with an empty session ID, lands in the catch below.
                if (activeInstantBoot != null)
                {

                    activeInstantBoot.ErrorMessages = new List<ErrorMessage>() { errorMessage };
                    providerFactory.VirtualMachineSummaryProvider.UpsertActiveInstantBoot(activeInstantBoot);
                }

                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    Success = false,
                    ClusterId = clusterId,
                    VirtualMachineSystemId = virtualMachineSystemId,
                    ErrorMessage = errorMessage
                };

            }
            catch (Exception e)
            {
                Tracer.Trace("Could not add active instant boot error", e, "HandleCallReadyException");
                return new InstantBootCallReadySerializable
                {
                    ActiveInstantBootSessionId = instantBootSessionId,
                    Success = false,
                    ClusterId = clusterId,
                    VirtualMachineSystemId = virtualMachineSystemId,
                    ErrorMessage = errorMessage
                };
            }
        }

        /// <summary>
        /// Gives Start a delegate type, so that BeginInvoke and EndInvoke can run it in the
        /// background.
        /// </summary>
        private delegate InstantBootCallReadySerializable StartDelegate(HostBase host, VirtualMachineBase virtualMachine, InstantBootParameters instantBootParameters);

        /// <summary>
        /// One delegate type shared by Discard, MakeLive and EndSession, since all three take only
        /// a session ID.
        /// </summary>
        private delegate InstantBootCallReadySerializable ProcessStateDelegate(string instantBootSessionId);

        private void StartCallback(IAsyncResult ar)
        {
            try
            {
                // AsyncState is the delegate passed to BeginInvoke, and EndInvoke returns the
                // worker's result. If the worker threw, EndInvoke rethrows it here, the exception
                // is traced, and no event is raised.
                var resultingValues = ((StartDelegate)ar.AsyncState).EndInvoke(ar);
                OnCallCompleted(new InstantBootCallReadyEventArgs(
                    resultingValues.ActiveInstantBootSessionId,
                    resultingValues.ClusterId,
                    resultingValues.VirtualMachineSystemId,
                    resultingValues.Success,
                    resultingValues.ErrorMessage));
            }
            catch (Exception e)
            {
                Tracer.Trace("Start Callback Failed", e, this);
            }
        }

        private void MakeLiveCallback(IAsyncResult ar)
        {
            try
            {
                // Same unwrapping as StartCallback, for MakeLive's result.
                var resultingValues = ((ProcessStateDelegate)ar.AsyncState).EndInvoke(ar);
                OnCallCompleted(new InstantBootCallReadyEventArgs(
                    resultingValues.ActiveInstantBootSessionId,
                    resultingValues.ClusterId,
                    resultingValues.VirtualMachineSystemId,
                    resultingValues.Success,
                    resultingValues.ErrorMessage));
            }
            catch (Exception e)
            {
                Tracer.Trace("Make Live Callback Failed", e, this);
            }
        }

        private void DiscardCallback(IAsyncResult ar)
        {
            try
            {
                // Same unwrapping, for Discard's result.
                var resultingValues = ((ProcessStateDelegate)ar.AsyncState).EndInvoke(ar);
                OnCallCompleted(new InstantBootCallReadyEventArgs(
                    resultingValues.ActiveInstantBootSessionId,
                    resultingValues.ClusterId,
                    resultingValues.VirtualMachineSystemId,
                    resultingValues.Success,
                    resultingValues.ErrorMessage));
            }
            catch (Exception e)
            {
                Tracer.Trace("Discard Callback Failed", e, this);
            }
        }

        private void EndSessionCallback(IAsyncResult ar)
        {
            try
            {
                // Same unwrapping, for EndSession's result.
                var resultingValues = ((ProcessStateDelegate)ar.AsyncState).EndInvoke(ar);
                OnCallCompleted(new InstantBootCallReadyEventArgs(
                    resultingValues.ActiveInstantBootSessionId,
                    resultingValues.ClusterId,
                    resultingValues.VirtualMachineSystemId,
                    resultingValues.Success,
                    resultingValues.ErrorMessage));
            }
            catch (Exception e)
            {
                Tracer.Trace("End Session Callback Failed", e, this);
            }
        }

        /// <summary>
        /// Event to notify other callers that Instant Boot processing is complete
        /// </summary>
        public event EventHandler<InstantBootCallReadyEventArgs> InstantBootCallReadyHandler;

        /// <summary>
        /// Event to notify other callers that the statuses have been obtained
        /// </summary>
        public event EventHandler<InstantBootStatusesReadyEventArgs> InstantBootStatusesReadyHandler;

        /// <summary>
        /// Copies the event to a local before the null check, so a subscriber removed on another
        /// thread between the check and the call cannot cause a NullReferenceException. Handlers
        /// run on the callback's thread-pool thread.
        /// </summary>
        protected void OnCallCompleted(InstantBootCallReadyEventArgs e)
        {
            EventHandler<InstantBootCallReadyEventArgs> handler = InstantBootCallReadyHandler;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Same copy-then-invoke pattern. Handlers run on the timer's thread-pool thread while
        /// pendingStatuses is false again.
        /// </summary>
        protected void OnGetStatusesCompleted(InstantBootStatusesReadyEventArgs e)
        {
            EventHandler<InstantBootStatusesReadyEventArgs> handler = InstantBootStatusesReadyHandler;
            if (handler != null) handler(this, e);
        }

        #endregion
    }
}
