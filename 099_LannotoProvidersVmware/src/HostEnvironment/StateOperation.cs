using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Vmware.Helpers;
using Vim25Api;

namespace Lannoto.Providers.Vmware.HostEnvironment
{
    /// <summary>
    /// Static wrappers that resolve a VM by UUID and block until the matching vSphere task
    /// finishes, so callers see the operation as synchronous.
    /// </summary>
    public static class StateOperation
    {
        /// <summary>
        /// Powers off an open virtual machine
        /// </summary>
        /// <param name="session">Open VMware session to use</param>
        /// <param name="vmId">The VMs ID</param>
        /// <param name="logProvider">An instance of a log provider</param>
        public static void PowerOffVirtualMachine(SessionManager session, string vmId, ILogProvider logProvider)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            // An empty ID is rejected the same way as null, with ArgumentNullException rather than
            // ArgumentException.
            if (string.IsNullOrEmpty(vmId))
                throw new ArgumentNullException(nameof(vmId));

            var virtMach = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);

            // The returned reference is discarded; the call is made only to wait for the power-off
            // task to end.
            TaskHelper.WaitForTaskAndGetMor(session, session.VimService.PowerOffVM_Task(virtMach), logProvider);
        }

        /// <summary>
        /// Powers on an open virtual machine
        /// </summary>
        /// <param name="session">Open VMware session to use</param>
        /// <param name="vmId">The VMs ID</param>
        /// <param name="hostName">The host name to start it on</param>
        /// <param name="logProvider">An instance of a log provider</param>
        public static void PowerOnVirtualMachine(SessionManager session, string vmId, string hostName, ILogProvider logProvider)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrEmpty(vmId))
                throw new ArgumentNullException(nameof(vmId));

            var virtMach = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId, logProvider);
            ManagedObjectReference host = null;

            // Only a vCenter connection gets a target host; against a standalone host the
            // reference stays null, so the host name is ignored and the power-on runs on that
            // host.
            if (session.ServiceContent.about.apiType == "VirtualCenter")
            {
                host = HostHelper.GetHostManagedObjectReferenceByHostName(session, hostName, logProvider);
            }

            // A null host argument lets the server pick where the VM is powered on.
            TaskHelper.WaitForTaskAndGetMor(session, session.VimService.PowerOnVM_Task(virtMach, host), logProvider);
        }

        /// <summary>
        /// Destroys the provided VM
        /// </summary>
        /// <param name="session">Open VMware session to use</param>
        /// <param name="vmId">The VMs ID</param>
        /// <param name="logProvider">Logging provider, can be null</param>
        public static void DeleteVirtualMachine(SessionManager session, string vmId, ILogProvider logProvider = null)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrEmpty(vmId))
                throw new ArgumentNullException(nameof(vmId));

            var virtMach = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);

            // Destroy removes the VM from the inventory and deletes its files, and nothing here
            // asks for confirmation first.
            TaskHelper.WaitForTaskAndGetMor(session, session.VimService.Destroy_Task(virtMach), logProvider);
        }

        /// <summary>
        /// Enables or disables changed block tracking on the given VM if it is different from its current state.
        /// </summary>
        /// <param name="session">Open VMware session to use</param>
        /// <param name="vmId">The VMs ID</param>
        /// <param name="enabled">True to enable changed block tracking, false to disable</param>
        /// <param name="logProvider">An instance of a log provider</param>
        public static void SetChangeBlockTracking(SessionManager session, string vmId, bool enabled, ILogProvider logProvider)
        {
            if (session == null)
                throw new ArgumentNullException(nameof(session));
            if (string.IsNullOrEmpty(vmId))
                throw new ArgumentNullException(nameof(vmId));

            var virtMach = VirtualMachineHelper.GetVirtualMachineManagedObjectReferenceByUuid(session, vmId);
            // Each property read is a separate server round trip, and these reads skip logging by
            // passing a null log provider.
            var capability = (VirtualMachineCapability)DataAccessHelper.GetProperty(session, virtMach, "VirtualMachine", "capability", (ILogProvider)null);

            // Capability is checked first so config and snapshot are read only when tracking can
            // actually change.
            if (capability.changeTrackingSupported)
            {
                var configInfo = (VirtualMachineConfigInfo)DataAccessHelper.GetProperty(session, virtMach, "VirtualMachine", "config", (ILogProvider)null);
                // Reconfiguring only on a real difference keeps repeated calls from starting
                // needless reconfigure tasks.
                if (configInfo.changeTrackingEnabled != enabled)
                {
                    var snapshotInfo = (VirtualMachineSnapshotInfo)DataAccessHelper.GetProperty(session, virtMach, "VirtualMachine", "snapshot", (ILogProvider)null);
                    // The change is applied only when the VM has no snapshot at all; otherwise the
                    // request is logged and skipped, and no exception is raised.
                    if (snapshotInfo == null)
                    {
                        // The Specified flag must be set, or the SOAP serializer omits the boolean
                        // and the server leaves tracking unchanged.
                        var vmConfigSpec = new VirtualMachineConfigSpec
                        {
                            changeTrackingEnabled = enabled,
                            changeTrackingEnabledSpecified = true
                        };
                        // This wait passes no log provider, unlike the other task waits in this
                        // class.
                        TaskHelper.WaitForTaskAndGetMor(session, session.VimService.ReconfigVM_Task(virtMach, vmConfigSpec));
                        // logProvider is dereferenced on every branch, so this method needs a
                        // non-null provider even though Delete accepts null.
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            $"CBT has been {(enabled ? "enabled" : "disabled")} and the VM {vmId} has been reconfigured accordingly");
                    }
                    else
                    {
                        logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            $"Cannot {(enabled ? "enable" : "disable")} CBT as VM {vmId} has a snapshot");
                    }
                }
                else
                {
                    logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name,
                        $"No need to {(enabled ? "enable" : "disable")} CBT as it is already {(enabled ? "enabled" : "disabled")}");
                }
            }
            else
            {
                logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, $"CBT is not supported for VM: {vmId}");
            }
        }
    }
}
