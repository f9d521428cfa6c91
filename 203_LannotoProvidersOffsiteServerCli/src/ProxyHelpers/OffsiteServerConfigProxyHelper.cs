/*
 * Pushes secondary retention days for virtual machines to the offsite servers that are configured
 * as backup location pools. The asynchronous entry point runs the synchronous method through a
 * delegate, and its callback logs any failure. The synchronous method first reads configuration
 * and groups one policy per VM per offsite pool, keyed by pool ID. It then, for each pool, opens a
 * session, sends that pool's list and ends the session. One lock makes runs take turns, and errors
 * for a single VM or pool are logged and skipped so the rest still proceed.
 */
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Store.Contracts;
using SessionType = Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public class OffsiteServerConfigProxyHelper
    {
        private delegate void SendRetentionPolciesToOffsiteServersDelegate(List<Contracts.Data.Config.RetentionPolicyUpdate> retentionPolicyUpdates);
        private readonly IConfig configProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Serializes whole runs on this instance, so overlapping asynchronous calls send their
        /// batches one after another.
        /// </summary>
        private readonly object lockObject = new object();
        private readonly IProfileFolderProvider profileFolderProvider;

        public OffsiteServerConfigProxyHelper(IProfileFolderProvider profileFolderProvider, IConfig configProvider,
            ILogProvider logProvider)
        {
            if (configProvider == null)
            {
                throw new ArgumentNullException(nameof(configProvider));
            }
            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            // A null logger is replaced with BlankLogProvider so the Trace calls need no null
            // checks, while the other two dependencies are required.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.configProvider = configProvider;
            this.profileFolderProvider = profileFolderProvider;
        }

        public void SendRetentionPolciesToOffsiteServersAsync(List<Contracts.Data.Config.RetentionPolicyUpdate> retentionPolicyUpdates)
        {
            try
            {
                // BeginInvoke returns at once, and the delegate is passed as the state so the
                // callback can call EndInvoke on it. Only a failure to start the call is caught
                // here; errors during the run surface in the callback.
                var caller = new SendRetentionPolciesToOffsiteServersDelegate(SendRetentionPolciesToOffsiteServers);
                caller.BeginInvoke(retentionPolicyUpdates, SendRetentionPoliciestoOffsiteServersCallback,
                    caller);
            }
            catch(Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Failed to transfer retention policies to the Offsite Backup Server", ex);
            }
        }

        public void SendRetentionPolciesToOffsiteServers(List<Contracts.Data.Config.RetentionPolicyUpdate> retentionPolicyUpdates)
        {
            lock (lockObject)
            {
                var serverLocationPolicies = new Dictionary<string, List<EntityRetentionPolicy>>();
                var vmClusterPairs = new Dictionary<string, string>();
                var clientProxy = new Proxy(profileFolderProvider, logProvider);
                IEnumerable<Vmb.SharedContracts.Data.Config.BackupLocationPool> obsPools;
                // The config unit of work is held only while policies are gathered and is disposed
                // before any network call. obsPools is materialized with ToList so it can still be
                // read after the unit of work is disposed.
                using (var config = configProvider.GetConfigUow(true))
                {
                    // A pool counts as an offsite pool when any of its locations is a
                    // ServerBackupLocation.
                    obsPools = config.BackupLocationPools.Get(false).Where(w => w.BackupLocations.Any(a => a is Vmb.SharedContracts.Data.Config.ServerBackupLocation)).ToList();
                    //If no offsite server then no need to process anything
                    if (!obsPools.Any())
                    {
                        // With no offsite pools nothing is sent, and the lock is released on
                        // return.
                        return;
                    }
                    var obsPoolIds = obsPools.Select(s => s.ID).ToHashSet();
                    foreach (var retentionPolicyUpdate in retentionPolicyUpdates)
                    {
                        foreach (var vmDbId in retentionPolicyUpdate.VirtualMachineDbIds)
                        {
                            try
                            {
                                var vm = config.VirtualMachines.GetVirtualMachine(vmDbId, false, true);
                                // Keeps only the VM's secondary location IDs that are offsite
                                // pools, and a VM with none is skipped. The query is lazy, so Any
                                // and the foreach each enumerate it.
                                var obsPolicies = vm.SecondaryBackupLocationsIds.Where(poolId => obsPoolIds.Contains(poolId));
                                if(obsPolicies == null || !obsPolicies.Any())
                                {
                                    continue;
                                }

                                // Host-to-cluster lookups are cached for the run, so several VMs
                                // on one host cost a single host read.
                                if (!vmClusterPairs.ContainsKey(vm.HostId))
                                {
                                    var host = config.Hosts.GetBase(vm.HostId, false);
                                    vmClusterPairs.Add(vm.HostId,host.ClusterId);
                                }

                                foreach (var obsPoolId in obsPolicies)
                                {
                                    // The server identifies the VM by its system ID and cluster
                                    // ID, not by its database ID.
                                    var retentionPolicy = new EntityRetentionPolicy
                                    {
                                        RetentionDays = retentionPolicyUpdate.SecondaryRetentionDays,
                                        Entity = new VirtualMachineIdentifier(vm.VirtualMachineSystemId, vmClusterPairs[vm.HostId], null)
                                    };
                                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Adding VM Retention policy of {retentionPolicyUpdate.SecondaryRetentionDays} days for VM DB ID {vm.ID}");
                                    // Groups policies by pool ID: the first policy for a pool
                                    // creates its list and later ones append to it. For example,
                                    // two VMs on pool P1 and one on P2 give P1 two policies and P2
                                    // one, and a VM on both pools adds one entry to each.
                                    if (serverLocationPolicies.TryGetValue(obsPoolId, out List<EntityRetentionPolicy> existingRetentionPolicy))
                                    {
                                        existingRetentionPolicy.Add(retentionPolicy);
                                    }
                                    else
                                    {
                                        serverLocationPolicies.Add(obsPoolId,
                                            new List<EntityRetentionPolicy> {retentionPolicy});
                                    }
                                    this.logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"VM Retention policy of {retentionPolicyUpdate.SecondaryRetentionDays} days for VM DB ID {vm.ID} added");
                                }
                            }
                            // We don't want to crash out of the fault so we can still process other updates.
                            catch (Exception ex)
                            {
                                logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to process VM DB ID {vmDbId}", ex);
                            }
                        }
                    }
                }

                // In the network phase each pool gets its own session, and a failure in one pool
                // is logged before the loop moves on to the next.
                foreach (var serverLocationPolicy in serverLocationPolicies)
                {
                    try
                    {
                        // The pool is matched by ID ignoring case, and only its first location is
                        // used. If that location is not a ServerBackupLocation, or the pool is not
                        // found, the cast gives null and the pool is skipped.
                        var serverLocation =
                            obsPools.FirstOrDefault(f => f.ID.Equals(serverLocationPolicy.Key, StringComparison.OrdinalIgnoreCase))?.BackupLocations.First() as Vmb.SharedContracts.Data.Config.ServerBackupLocation;
                        if (serverLocation == null)
                        {
                            continue;
                        }

                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Sending retention policies for {serverLocation.ServerAddress}");

                        // Connects to the server's api base path over HTTP on its control port,
                        // signing in with the location's stored credentials.
                        var connection = new ControlConnectionDetails
                        {
                            ServerAddress = serverLocation.ServerAddress,
                            ServerPort = serverLocation.ControlPort,
                            UserName = serverLocation.Credential.Username,
                            Password = serverLocation.Credential.Password,
                            BaseUrl = "api",
                            PasswordHash = "",
                            UseHttps = false
                        };
                        var session = new SessionDetails(SessionType.Normal, serverLocation.Credential.Username, serverLocation.Credential.Password, ServiceVersions.Current.Vmb);
                        // The session must start successfully before its JWT is attached to the
                        // connection and its session ID is used for the update. Each ThrowIfError
                        // turns a failed response into an exception, which lands in the catch for
                        // this pool.
                        var sessionResponse = clientProxy.Sessions.StartSession(connection, session);
                        sessionResponse.ThrowIfError();
                        connection.SetAuthenticatedDetails(sessionResponse.Jwt);
                        clientProxy.ConfigurationProxy.UpdateRetentionPolicy(connection, serverLocationPolicy.Value,
                            sessionResponse.SessionId).ThrowIfError();
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(),
                            $"Retention policies for {serverLocation.ServerAddress} sent");
                        clientProxy.Sessions.EndSession(connection, sessionResponse.SessionId).ThrowIfError();
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(this, MethodBase.GetCurrentMethod(), $"Failed to send retention policies to {serverLocationPolicy.Key}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Completes the delegate call with EndInvoke, which rethrows any exception from the
        /// background run so that it is logged here.
        /// </summary>
        private void SendRetentionPoliciestoOffsiteServersCallback(IAsyncResult ar)
        {
            try
            {
                ((SendRetentionPolciesToOffsiteServersDelegate)ar.AsyncState).EndInvoke(ar);
            }
            catch(Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), "Unhandled exception on TansferRetentionPoliciestoOffsiteServersCallback End Invoke", ex);
            }
        }
    }
}
