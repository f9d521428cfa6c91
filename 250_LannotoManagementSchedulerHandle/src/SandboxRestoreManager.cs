/*
 * Every hour, removes sandbox restores whose DeleteAt time has passed. For each expired record
 * whose restored VM name contains "Sandbox", it reads the host from config. On Hyper-V it first
 * resolves the node actually running the VM. It then deletes the VM through the host environment
 * provider that matches the host type. Only when the VM is confirmed gone does it drop the record
 * and, on Hyper-V, remove the restore's files, either through the local agent or on the remote
 * host. Each record is handled in its own try/catch, so one failure does not stop the rest of the
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Scheduling;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace Lannoto.Management.Scheduler.Handler
{
    /// <summary>
    /// Manager that periodically removes expired successful sandbox restores
    /// </summary>
    public class SandboxRestoreManager : ISandboxRestoreManager
    {
        private readonly ISuccessfulSandboxRestoreProvider successfulSandboxRestoreProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Both Hyper-V and VMware providers share one interface, and the host's HostType chooses
        /// between them at deletion time; Hyper-V's provider is also used for remote file deletion.
        /// </summary>
        private readonly IHostEnvironmentProvider hyperVHostEnvironmentProvider;
        private readonly IHostEnvironmentProvider vmwareHostEnvironmentProvider;
        private readonly IVirtualMachineLocatorProvider virtualMachineLocatorProvider;
        private readonly IAgentEnvironmentProvider agentEnvironmentProvider;
        /// <summary>
        /// Interval is one hour, and Elapsed runs DeleteOldSuccessfulSandboxRestores; because
        /// System.Timers.Timer does not fire when started, the first cleanup happens an hour after
        /// construction, not immediately.
        /// </summary>
        private readonly Timer timer;
        private readonly IConfig config;
        
        /// <summary>
        /// Inits an instance of the type <see cref="SandboxRestoreManager" />.
        /// </summary>
        /// <param name="successfulSandboxRestoreProvider">Successful Sandbox Restore Provider Instance</param>
        /// <param name="hyperVHostEnvironmentProvider">Hyper-V host provider.</param>
        /// <param name="vmwareHostEnvironmentProvider">VMware host provider.</param>
        /// <param name="virtualMachineLocatorProvider">Virtual Machine Locator Provider Instance</param>
        /// <param name="agentEnvironmentProvider">Agent Environment Provider Instance</param>
        /// <param name="config">Config Instance</param>
        /// <param name="logProvider">Optional Log Provider Instance.</param>
        public SandboxRestoreManager(ISuccessfulSandboxRestoreProvider successfulSandboxRestoreProvider,
            IHostEnvironmentProvider hyperVHostEnvironmentProvider,
            IHostEnvironmentProvider vmwareHostEnvironmentProvider,
            IVirtualMachineLocatorProvider virtualMachineLocatorProvider,
            IAgentEnvironmentProvider agentEnvironmentProvider, IConfig config,
            ILogProvider logProvider = null)
        {
            // Every dependency except logProvider is required, and a null one throws before any
            // field or the timer is set up.
            if (successfulSandboxRestoreProvider == null)
            {
                throw new ArgumentNullException(nameof(successfulSandboxRestoreProvider));
            }

            if (hyperVHostEnvironmentProvider == null)
            {
                throw new ArgumentNullException(nameof(hyperVHostEnvironmentProvider));
            }

            if (vmwareHostEnvironmentProvider == null)
            {
                throw new ArgumentNullException(nameof(vmwareHostEnvironmentProvider));
            }

            if (virtualMachineLocatorProvider == null)
            {
                throw new ArgumentNullException(nameof(virtualMachineLocatorProvider));
            }

            if (agentEnvironmentProvider == null)
            {
                throw new ArgumentNullException(nameof(agentEnvironmentProvider));
            }

            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Substituting BlankLogProvider means the rest of the class can log without checking
            // for a missing provider.
            this.logProvider = logProvider ?? new BlankLogProvider();

            this.successfulSandboxRestoreProvider = successfulSandboxRestoreProvider;
            this.hyperVHostEnvironmentProvider = hyperVHostEnvironmentProvider;
            this.vmwareHostEnvironmentProvider = vmwareHostEnvironmentProvider;
            this.virtualMachineLocatorProvider = virtualMachineLocatorProvider;
            this.agentEnvironmentProvider = agentEnvironmentProvider;
            this.config = config;

            //60 minutes * 60 seconds = 3600 seconds * 1000 milliseconds = 3600000
            timer = new Timer(3600000)
            {
                Enabled = false
            };
            // The handler is attached before Start so no tick can pass unhandled.
            timer.Elapsed += TimerElapsedEvent;

            // Constructing the manager starts it, so callers do not need to call Start themselves.
            Start();
            Log($"Successful Sandbox Restore Manager started", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Start the sanbox restore manager and timer
        /// </summary>
        public void Start()
        {
            Log($"Starting Timer", MethodBase.GetCurrentMethod().Name);
            timer.Start();
            Log($"Timer Started", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Stop the sanbox restore manager and timer
        /// </summary>
        public void Stop()
        {
            // Stopping only prevents later ticks; a cleanup run already in progress carries on to
            // completion.
            Log($"Stopping Timer", MethodBase.GetCurrentMethod().Name);
            timer.Stop();
            Log($"Timer Stopped", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Deletes all successful sandbox restores where the DeletedAt time is older than current
        /// </summary>
        public void DeleteOldSuccessfulSandboxRestores()
        {
            Log($"Started Successful Sandbox Restore Deletion", MethodBase.GetCurrentMethod().Name);
            // The list is fetched once per run, so records added during the loop wait for the next
            // hourly tick.
            List<SuccessfulSandboxRestore> successfulSandboxRestores = successfulSandboxRestoreProvider.Get(false);
            Log($"Retrieved {successfulSandboxRestores.Count} successful sandbox restores", MethodBase.GetCurrentMethod().Name);
            foreach (SuccessfulSandboxRestore successfulSandboxRestore in successfulSandboxRestores)
            {
                try
                {
                    // The comparison uses local time. A record due at 10:30 that is checked at
                    // 10:15 is skipped silently and picked up by the 11:15 run.
                    if (successfulSandboxRestore.DeleteAt <= DateTime.Now)
                    {
                        Log($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} must be deleted at {successfulSandboxRestore.DeleteAt} and will therefore be deleted", MethodBase.GetCurrentMethod().Name);
                        // The match is case-sensitive, so a name such as "sandbox-01" is skipped
                        // and its record stays, to be re-examined on every run; a null name throws
                        // and is logged by the catch below.
                        if (successfulSandboxRestore.RestoredVirtualMachineName.Contains("Sandbox"))
                        {
                            Log($"Virtual Machine: {successfulSandboxRestore.RestoredVirtualMachineName} contains is an actual Vellarel Sandbox Restore and can therefore be deleted", MethodBase.GetCurrentMethod().Name);
                            HostBase host;
                            // The unit of work is disposed right after the host is read, so it
                            // stays open only for the lookup.
                            using (IConfigUow configUow = config.GetConfigUow(true))
                            {
                                host = configUow.Hosts.GetBase(successfulSandboxRestore.RestoreToHostId, false);
                                Log($"Host: {host.HostAddress} retrieved", MethodBase.GetCurrentMethod().Name);
                            }

                            // For Hyper-V, the configured host may not be where the VM lives, so
                            // the host is replaced by the node reported by the locator. VM
                            // deletion and file removal then both target that node.
                            if (host.HostType == HostType.HvHost)
                            {
                                //get actual host where vm is running
                                host = virtualMachineLocatorProvider.GetNodeWhereVmIsRunning(successfulSandboxRestore.RestoreToHostId, successfulSandboxRestore.RestoredVirtualMachineSystemId);
                                Log($"Host of ID: {host.ID} retrieved and is running on {host.HostAddress}", MethodBase.GetCurrentMethod().Name);
                            }

                            VirtualMachine virtualMachine = new VirtualMachine
                            {
                                VirtualMachineSystemId = successfulSandboxRestore.RestoredVirtualMachineSystemId,
                                VirtualMachineName = successfulSandboxRestore.RestoredVirtualMachineName
                            };

                            // Starting at true means a host type other than Hyper-V or VMware
                            // skips VM deletion and still removes the record.
                            bool deleted = true;
                            switch (host.HostType)
                            {
                                case HostType.HvHost:
                                    deleted = DeleteVirtualMachineOnHostEnvironment(hyperVHostEnvironmentProvider, host, virtualMachine);
                                    break;
                                case HostType.VmwareHost:
                                    deleted = DeleteVirtualMachineOnHostEnvironment(vmwareHostEnvironmentProvider, host, virtualMachine);
                                    break;
                            }

                            if (deleted)
                            {
                                // The record is removed before the files, so a later failure
                                // during file deletion leaves files behind without a record
                                // pointing to them.
                                successfulSandboxRestoreProvider.Delete(successfulSandboxRestore.ID);

                                if (host.HostType == HostType.HvHost)
                                {
                                    // Only the file paths are passed on; VMware hosts never reach
                                    // this call, which keeps the NotSupportedException in
                                    // DeleteSandboxRestoreFiles from being hit here.
                                    DeleteSandboxRestoreFiles(host, successfulSandboxRestore.Files.Select(x => x.FilePath).ToList());
                                }
                            }
                            else
                            {
                                Log($"Successful Sandbox Restore ID: {successfulSandboxRestore.ID} not deleted from ConfigDB since VM still exists on the host environment",
                                    MethodBase.GetCurrentMethod().Name);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An exception from the config lookup, the locator or a provider keeps the
                    // record in place, so the next hourly run retries it.
                    Log($"An exception occured while processing Successful Sandbox Restore ID: {successfulSandboxRestore.ID}", MethodBase.GetCurrentMethod().Name, exception);
                }
            }
            Log($"Completed Successful Sandbox Restore Deletion", MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// timer elapsed event handler
        /// </summary>
        private void TimerElapsedEvent(object sender, System.Timers.ElapsedEventArgs args)
        {
            DeleteOldSuccessfulSandboxRestores();
        }

        /// <summary>
        /// Deletes virtual machine on host environment, shutting it down first if required
        /// </summary>
        private bool DeleteVirtualMachineOnHostEnvironment(IHostEnvironmentProvider hostEnvironmentProvider, HostBase host, VirtualMachine vm)
        {
            // A VM that is still running is shut down first and then deleted. Existence is checked
            // again before deleting and once more afterwards, and only that final check decides
            // the result. An already-missing VM therefore returns true, and any provider exception
            // propagates to the caller's per-record catch.
            bool deleted = true;
            if (!hostEnvironmentProvider.VirtualMachineExists(host, vm))
            {
                Log($"Virtual Machine has already been deleted. Only delete it from config", MethodBase.GetCurrentMethod().Name);
            }
            else if (hostEnvironmentProvider.GetVirtualMachineState(host, vm) != VirtualMachineState.TurnedOff)
            {
                hostEnvironmentProvider.ShutDownVirtualMachine(host, vm);
                Log($"Virtual Machine has been shut down", MethodBase.GetCurrentMethod().Name);
            }
            else
            {
                Log($"Virtual Machine is already shut down", MethodBase.GetCurrentMethod().Name);
            }

            // Existence is queried again rather than reusing the first answer, so the delete call
            // is issued only if the VM is still present at this point.
            if (hostEnvironmentProvider.VirtualMachineExists(host, vm))
            {
                hostEnvironmentProvider.DeleteVirtualMachine(host, vm);
                Log($"Virtual Machine has been deleted", MethodBase.GetCurrentMethod().Name);
            }
            else
            {
                Log($"Virtual Machine does not exist. Will only delete it from ConfigDB", MethodBase.GetCurrentMethod().Name);
            }

            Log($"Verifying that VM has actually been deleted", MethodBase.GetCurrentMethod().Name);
            // Verifying after deletion catches a delete call that returned without actually
            // removing the VM. In that case false is returned and the config record is kept.
            if (hostEnvironmentProvider.VirtualMachineExists(host, vm))
            {
                Log($"Virtual Machine was not deleted", MethodBase.GetCurrentMethod().Name);
                deleted = false;
            }
            else
            {
                Log($"VM deletion confirmed", MethodBase.GetCurrentMethod().Name);
            }

            return deleted;
        }

        /// <summary>
        /// Deletes all files on local or remote agent from a successful sandbox restore
        /// </summary>
        private void DeleteSandboxRestoreFiles(HostBase host, List<string> filesToDelete)
        {
            // File removal is implemented only for Hyper-V hosts.
            if (host.HostType == HostType.VmwareHost)
            {
                throw new NotSupportedException();
            }

            // Each path is logged before deletion, so the trace shows what was targeted even if
            // the deletion call fails.
            Log($"Listing files to delete", MethodBase.GetCurrentMethod().Name);
            foreach (string fileToDelete in filesToDelete)
            {
                Log($"{fileToDelete}", MethodBase.GetCurrentMethod().Name);
            }
            Log($"Listing of files to delete completed", MethodBase.GetCurrentMethod().Name);

            if (host.HostAddress.Equals("LOCALHOST", StringComparison.OrdinalIgnoreCase) ||
                host.HostAddress.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                // An exception here is not caught locally; it reaches the caller's per-record
                // catch after the record has already been deleted.
                agentEnvironmentProvider.DeleteFiles(filesToDelete);
                Log($"The files have been deleted from the agent", MethodBase.GetCurrentMethod().Name);
            }
            else
            {
                try
                {
                    // The remote path is always the Hyper-V provider, matching the guard that
                    // rejects VMware hosts above.
                    hyperVHostEnvironmentProvider.DeleteFiles(host, filesToDelete);
                    Log($"The files have been deleted from host {host.HostAddress}", MethodBase.GetCurrentMethod().Name);
                }
                catch (Exception exception)
                {
                    // The failure is logged and swallowed, so the caller continues with the next
                    // record and the files are not retried, since their record is gone.
                    Log($"The call to delete the files on host {host.HostAddress} has failed. Some or all of the files might not have been deleted", MethodBase.GetCurrentMethod().Name, exception);
                    return;
                }
            }
        }

        /// <summary>
        /// Log helper method
        /// </summary>
        private void Log(string text, string type, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }

            // The exception is passed to the provider only when present, using the two-argument
            // Trace overload otherwise.
            if (ex == null)
            {
                logProvider.Trace(type, text);
            }
            else
            {
                logProvider.Trace(type, text, ex);
            }

            // Output is echoed to the console only in an interactive session, for example when the
            // process runs from a console rather than as a service.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }
    }
}
