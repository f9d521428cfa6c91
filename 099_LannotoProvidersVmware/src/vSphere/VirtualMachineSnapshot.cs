using System;
using System.Linq;
using System.Threading.Tasks;


namespace Lannoto.Providers.Vmware.vSphere
{
    /// <summary>
    /// Managed counter-part of <see cref="VirtualMachineSnapshot"/>
    /// </summary>
    public class VirtualMachineSnapshot : ExtensibleManagedObject
    {
		/// <summary>
		/// Corresponds to property <em>VirtualMachineSnapshot.config</em>.
		/// <para>Configuration that corresponds to this snapshot.</para>
		/// </summary> 
		/// <remarks>
		/// <para>This value can be null. This value is null
		/// if the <see cref="config">VirtualMachineSnapshot.config</see> property 
		/// is not implemented in the connected version of VirtualCenter or ESX Server.</para>
        /// </remarks>
        /// <value>
		/// Corresponds to property <em>VirtualMachineSnapshot.config</em>.
		/// <para>Configuration that corresponds to this snapshot.</para>
		/// </value> 
        /// <seealso cref="Vim25Api.VirtualMachineConfigInfo"/>
        public Vim25Api.VirtualMachineConfigInfo config
        {
            // Each read asks the server for the property, so two reads can return different
            // objects if the snapshot changed in between.
            get
            {
                // The base class fetches "config" by name, and that name must match the
                // server-side property exactly.
                return this.GetProperty<Vim25Api.VirtualMachineConfigInfo>("config");
            }
        }

        /// <summary>
		/// Corresponds to property <em>VirtualMachineSnapshot.childSnapshot</em>.
		/// <para>The list of child snapshots for this snapshot.</para>
		/// </summary> 
		/// <remarks>
		/// <para>A <see cref="childSnapshot">VirtualMachineSnapshot.childSnapshot</see>
        /// property is created only when a <see cref="VirtualMachineSnapshot">VirtualMachineSnapshot</see>
        /// has more than one child snapshot. The property is removed 
        /// when the virtual machine is deleted from the inventory or if the snapshot tree consolidates 
        /// down to a single child or no children.</para>
		/// </remarks>
        /// <value>
		/// Corresponds to property <em>VirtualMachineSnapshot.childSnapshot</em>.
		/// <para>The list of child snapshots for this snapshot.</para>
		/// </value> 
        /// <seealso cref="VirtualMachineSnapshot"/>
        public VirtualMachineSnapshot[] childSnapshot
        {
            // This getter throws when the session API is older than 4.1, rather than returning
            // null.
            get
            {
                if (!session.CheckVersion("4.1"))
                {
                    throw new NotSupportedException();
                }

                // The server omits the property when there are no children, so a null array here
                // means "none" rather than an error.
                Vim25Api.ManagedObjectReference[] retMors = this.GetProperty<Vim25Api.ManagedObjectReference[]>("childSnapshot");
                // A null result is passed through unchanged, so callers must check for null before
                // taking Length.
                if (retMors == null)
                    return null;

                // The output array has the same length and order as the references, so index i in
                // both refers to the same child.
                VirtualMachineSnapshot[] managedArray = new VirtualMachineSnapshot[retMors.Length];
                // Each slot is written by index, so filling the array from the end still keeps the
                // server's order.
                for (int i = retMors.Length - 1; i >= 0; i--)
                {
                    // Construct checks the reference type, so a reference that is not a snapshot
                    // fails here instead of later.
                    managedArray[i] = Construct<VirtualMachineSnapshot>(retMors[i], session);
                }

                return managedArray;
            }
        }

        /// <summary>
		/// Corresponds to property <em>VirtualMachineSnapshot.vm</em>.
		/// </summary> 
        /// <seealso cref="VirtualMachine"/>
        public VirtualMachine vm
        {
            // The owner VM is only read when the session API is 6.0 or later, and older sessions
            // get NotSupportedException.
            get
            {
                if (!session.CheckVersion("6.0"))
                {
                    throw new NotSupportedException();
                }

                // If the server returns no reference, Construct receives null, and the result
                // depends on how Construct handles it.
                return Construct<VirtualMachine>(this.GetProperty<Vim25Api.ManagedObjectReference>("vm"), session);
            }
        }

        /// <summary>
        /// Removes the snapshot and deletes the associated delta disk files.
        /// <para>If the snapshot has no children then the redo log file will be deleted.
        /// If the snapshot has one child then the redo log is merged into the child.</para>
        /// </summary>
		/// <param name="consolidate">If <code>true</code>,  the entire snapshot should be consolidated to prevent unnecessary 
		/// long snapshot chains. If <code>false</code>, only the single snapshot is removed.</param>
		/// <returns>Waitable task handle.</returns>
        /// <seealso cref="Vim25Api.ManagedObjectReference"/>
        /// <seealso cref="Task"/>
        public Task Remove_Task(bool removeChildren, bool consolidate)
        {
            // The version is read once and reused by the guard below.
            bool canConsolidate = session.CheckVersion("6.0");
            // The call is rejected before any server request is made when both conditions hold, so
            // nothing is changed on the host.
            if (!consolidate && !canConsolidate)
            {
                throw new NotSupportedException();
            }

            // The server starts the removal and returns at once, and the wrapped task handle is
            // the only way to know when it ends or fails.
            return Construct<Task>(
                session.Invoke(
                    s => s.RemoveSnapshot_Task(mor, removeChildren, consolidate)), session);
        }

        /// <summary>
        /// Removes the snapshot and deletes the associated delta disk files.
        /// <para>If the snapshot has no children then the redo log file will be deleted.
        /// If the snapshot has one child then the redo log is merged into the child.</para>
        /// </summary>
		/// <param name="removeChildren">If <code>true</code>, then all the child snapshots under 
		/// this snapshot will also be removed.</param>
		/// <param name="consolidate">If <code>true</code>,  the entire snapshot should be consolidated to prevent unnecessary 
		/// long snapshot chains. If <code>false</code>, only the single snapshot is removed.</param>
        public void Remove(bool removeChildren, bool consolidate)
        {
            // The same version check as Remove_Task applies, so NotSupportedException is thrown
            // before any server call.
            Task task = Remove_Task(removeChildren, consolidate);
            // This blocks the calling thread until the server task finishes, and any fault
            // surfaces here.
            task.Wait();
        }

        /// <summary>
        /// Renames the snapshot and / or changes its description. Either one must be present.
        /// </summary>
        /// <param name="name">name The new name for the snapshot. Name must be non-empty.</param>
        /// <param name="description">description The new description for the snapshot.</param>
        public void Rename(String name, String description)
        {
            // At least one of the two values must be non-null, and both being null is refused
            // before contacting the server.
            if ((name == null) && (description == null))
                throw new NotSupportedException();

            // A null name or description is passed on as is, so the server leaves that field
            // unchanged.
            session.Invoke(
                x =>
                {
                    // The rename happens synchronously on the server, with no task to wait for.
                    x.RenameSnapshot(this.mor, name, description);
                });

            return;
        }

        /// <summary>
		/// Change execution state to the state of the snapshot.
		/// <para>The redo log file associated with the snapshot becomes the current delta disk file.
		/// The snapshot becomes the child snapshot of its parent.</para>
		/// </summary>
		/// <param name="host">If specified, identifies the host on which the virtual machine is 
		/// to be registered. A <see cref="Vim25Api.InvalidArgumentFaultMsg"/> fault is thrown if the 
		/// virtual machine is registered on a standalone host and the host argument does not 
		/// refer to this host.</param>
		/// <param name="suppressPowerOn">If <code>true</code>, the virtual machine should be left in the 
		/// powered off state, despite the runtime.powerState field of the snapshot being set to poweredOn.</param>
        /// <returns>Waitable task handle.</returns>
        /// <seealso cref="Task"/>
        /// <seealso cref="HostSystem"/>
        public Task Revert_Task(HostSystem host, bool suppressPowerOn)
        {
            // Only suppressPowerOn depends on the API version here, and a plain revert is allowed
            // on any version.
            bool apiVersion4 = session.CheckVersion("4.0");
            // When suppressPowerOn is false, older servers can still revert, because the flag then
            // asks for nothing new.
            if (suppressPowerOn && !apiVersion4)
            {
                throw new NotSupportedException();
            }

            // A null host becomes a null reference, which lets the server pick the host.
            return Construct<Task>(
                session.Invoke(
                    s => s.RevertToSnapshot_Task(mor, host?.mor, suppressPowerOn)), session);
        }

        /// <summary>
        /// Change execution state to the state of the snapshot.
        /// <para>The redo log file associated with the snapshot becomes the current delta disk file.
        /// The snapshot becomes the child snapshot of its parent.</para>
        /// </summary>
        /// <param name="host">If specified, identifies the host on which the virtual machine is 
        /// to be registered. A <see cref="Vim25Api.InvalidArgumentFaultMsg"/> fault is thrown if the 
        /// virtual machine is registered on a standalone host and the host argument does not 
        /// refer to this host.</param>
        /// <param name="suppressPowerOn">If <code>true</code>, the virtual machine should be left in the 
        /// powered off state, despite the runtime.powerState field of the snapshot being set to poweredOn.</param>
        public void Revert(HostSystem host, bool suppressPowerOn)
        {
            // This inherits the version guard from Revert_Task.
            Task task = Revert_Task(host, suppressPowerOn);
            // This blocks until the revert task completes, so the VM state is final when the
            // method returns.
            task.Wait();
        }

        /// <summary>
        /// The reference type must be exactly "VirtualMachineSnapshot", so wrapping any other
        /// object fails at construction.
        /// </summary>
        public VirtualMachineSnapshot(Vim25Api.ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // The base constructor runs first, so the type check follows base initialisation.
            if (mor.type != "VirtualMachineSnapshot")
                throw new InvalidCastException("VirtualMachineSnapshot");
        }
    }
}
