/*
 * Changes the power state, the existence and the changed block tracking setting of a virtual
 * machine through a SessionManager the caller supplies. Every method validates its arguments,
 * looks up the machine's managed object reference from vmId through VirtualMachineHelper, then
 * sends one request on session.VimService. Task-based requests are followed by a blocking wait, so
 * each method returns only after the server-side task has ended. Nothing is stored between calls;
 * all state lives in the session and on the server.
 */
namespace Lannoto.Providers.Vmware
{
    using System;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Providers.Vmware.Helpers;
    using System.Reflection;

    public static class StateOperation
    {
        public static void PowerOffVirtualMachine(SessionManager session, string vmId, ILogProvider logProvider)
        {
            // Arguments are checked before any server call, so a null session or a null or empty
            // vmId throws ArgumentNullException without touching the VM.
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(vmId)) throw new ArgumentNullException("vmId");

            // Get the mor for the virtual machine
            var virtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            // Power off the VM
            var powerOffTaks = session.VimService.PowerOffVM_Task(virtualMachineMor);
            // The wait makes the call synchronous; its return value is ignored because powering
            // off yields nothing the caller needs.
            VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(session, powerOffTaks, null);
        }

        public static void PowerOnVirtualMachine(SessionManager session, string vmId, ILogProvider logProvider)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(vmId)) throw new ArgumentNullException("vmId");

            //Get the reference of the virtual machine
            var virtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            //Power on the virtual machine
            var powerOnTask = session.VimService.PowerOnVM_Task(virtualMachineMor, null);
            // PowerOnVM_Task is given no host, so the server decides where the machine starts; the
            // wait again means the method returns only after the task finishes.
            VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(session, powerOnTask, null);
        }

        public static void DeleteVirtualMachine(SessionManager session, string vmId, ILogProvider logProvider = null)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(vmId)) throw new ArgumentNullException("vmId");

            //Get the reference of the virtual machine
            var virtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            //Delete the VM
            var deleteTask = session.VimService.Destroy_Task(virtualMachineMor);
            // Destroy_Task removes the machine and its files on the server; the wait means the
            // deletion has finished by the time this method returns.
            VirtualMachineHelper.WaitForTaskToCompleteAndGetSnapshotMor(session, deleteTask, null);
        }

        /// <summary>
        /// Turns changed block tracking on or off only when the VM supports it, its current setting
        /// differs from enabled and it has no snapshots. In each skipped case a trace message gives
        /// the reason and nothing changes. Every branch writes through logProvider, so a non-null
        /// one is required.
        /// </summary>
        public static void SetChangeBlockTracking(SessionManager session, string vmId, bool enabled, ILogProvider logProvider)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (string.IsNullOrEmpty(vmId)) throw new ArgumentNullException("vmId");

            //Getting the reference of the virtual machine
            var virtualMachineMor = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, null);

            //Finding out whether the change block tracking is supported by looking at the capabilities of the VM
            var virtualMachineCapability = ((VimApi.VirtualMachineCapability)DataAccessHelper.GetProperty(session, virtualMachineMor,
                                                                        "VirtualMachine",
                                                                        "capability", null));
            // Capability is read first so that an unsupported machine is never sent a
            // reconfiguration.
            if (virtualMachineCapability.changeTrackingSupported)
            {
                //Checking to see whether it is already enabled
                var currentChangeTrackingState = ((VimApi.VirtualMachineConfigInfo)DataAccessHelper.GetProperty
                                        (session, virtualMachineMor,
                                            "VirtualMachine",
                                            "config", null)).changeTrackingEnabled;
                // Example: when enabled is true and config already reports true, the reconfigure
                // is skipped and the log reads "No need to enable CBT as it is already enabled".
                if(currentChangeTrackingState != enabled)
                {
                    var snapshotInfo = (VimApi.VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, virtualMachineMor,
                                                "VirtualMachine",
                                                "snapshot", null);
                    // A null snapshot property means the VM has no snapshot tree. Only then is the
                    // setting changed; otherwise the request is logged and dropped.
                    if (snapshotInfo == null)
                    {
                        //Enabling or disabling change block tracking
                        var spec = new VimApi.VirtualMachineConfigSpec { changeTrackingEnabled = enabled, changeTrackingEnabledSpecified = true };
                        // changeTrackingEnabledSpecified must be true for the SOAP serializer to
                        // send changeTrackingEnabled at all. Without it a false value would be
                        // left out and the reconfigure would leave tracking unchanged.
                        var reconfigTask = session.VimService.ReconfigVM_Task(virtualMachineMor, spec);
                        TaskHelper.WaitForTaskAndGetMor(session, reconfigTask, null);
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("CBT has been {0} and the VM {1} has been reconfigured accordingly", enabled ? "enabled" : "disabled", vmId));
                    }
                    else
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("Cannot {0} CBT as VM {1} has a snapshot", enabled ? "enable" : "disable", vmId));
                }
                else
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("No need to {0} CBT as it is already {1}", enabled ? "enable" : "disable", enabled ? "enabled" : "disabled"));
            }
            else
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, String.Format("CBT is not supported for VM: {0}", vmId));

        }
    }
}
