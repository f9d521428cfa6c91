using System;
using System.Linq;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the VirtualMachine object.</summary>
	/// <remarks>
	/// <para>This managed object represents a VirtualMachine.</para>
	/// </remarks>
	public class VirtualMachine : ManagedEntity
	{
        /// <summary>
        /// Returns the devices provided in this VM's config
        /// </summary>
        public VirtualDevice[] Devices
        {
            // The device list is read by property path, so only the hardware array is transferred
            // rather than the whole config object. The result may be null when config is not yet
            // available.
            get { return GetProperty<VirtualDevice[]>("config.hardware.device"); }
        }

        /// <summary>VirtualMachine.CreateSnapshot_Task</summary>
        public Task CreateSnapshot_Task(String name, String description, bool memory, bool quiesce)
        {
            // The name is checked on the client because the snapshot call cannot take a null name.
            // The description may be null.
            if (name == null) throw new ArgumentNullException("name");
            // The task reference is returned at once. Callers must wait on it before the snapshot
            // exists.
            return Construct<Task>(session.Invoke(s => s.CreateSnapshot_Task(mor, name, description, memory, quiesce)), session);
        }
        /// <summary>This overload of CreateSnapshot_Task waits for the task to complete. See <see cref="CreateSnapshot_Task">the more general CreateSnapshot_Task</see> for more details.</summary>
        public VirtualMachineSnapshot CreateSnapshot(String name, String description, bool memory, bool quiesce) { return Construct<VirtualMachineSnapshot>(CreateSnapshot_Task(name, description, memory, quiesce).WaitAndGetResult<ManagedObjectReference>(), session); }

		/// <summary>The capabilities of this virtual machine.</summary>
		public VirtualMachineCapability capability { get { return GetProperty<VirtualMachineCapability>("capability"); } }

		/// <summary>The configuration information for the virtual machine or virtual appliance.</summary>
		/// <remarks>
		/// <para>This configuration is set as part of virtual machine or virtual appliance creation, and can be updated using <see cref="VirtualMachine.ReconfigVM_Task">ReconfigVM_Task</see> and <see cref="VirtualApp.UpdateConfig">UpdateConfig</see> respectively.</para>
		/// <para>Conditionally required: Will be non-null unless the virtual machine is in the process of being created, in which case this property might be null until the configuration has been finalized and the operation succeeds.</para>
		/// </remarks>
		public VirtualMachineConfigInfo config { get { return GetProperty<VirtualMachineConfigInfo>("config"); } }

		/// <summary>The datastores that this entity uses.</summary>
		/// <remarks>
		/// <para>Conditionally required: The datastores defined by the virtual machine.</para>
		/// </remarks>
		public Datastore[] datastore { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("datastore"); if (val == null) return null; Datastore[] ret = new Datastore[val.Length]; for(int i = val.Length - 1; i >= 0; i--) ret[i] = Construct<Datastore>(val[i], session); return ret; } }

		/// <summary>Container for information about VM's guest OS, if running VMware tools.</summary>
		/// <remarks>
		/// <para>Conditionally required: Valid if VMWareTools are running in the guest.</para>
		/// </remarks>
		public GuestInfo guest { get { return GetProperty<GuestInfo>("guest"); } }

		/// <summary>VirtualMachine.guestHeartbeatStatus</summary>
		/// <remarks>
		/// <para>Heartbeat between the VM and the VC.</para>
		/// </remarks>
		public ManagedEntityStatus guestHeartbeatStatus { get { return GetProperty<ManagedEntityStatus>("guestHeartbeatStatus"); } }

		/// <summary>VirtualMachine.layoutEx</summary>
		/// <remarks>
		/// <para>This field contains the file level layout of the virtual machine.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		/// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public VirtualMachineFileLayoutEx layoutEx { get { if (!session.CheckVersion("4.0")) throw new NotSupportedException(); return GetProperty<VirtualMachineFileLayoutEx>("layoutEx"); } }

		/// <summary>This operation ensures that each virtual disk's current storage
		/// utilization is either updated or calculated, and its attributes
		/// are correspondingly updated.</summary>
		public void RefreshStorageInfo() { session.Invoke(s => s.RefreshStorageInfo(mor)); }

		/// <summary>VirtualMachine.rootSnapshot</summary>
		/// <remarks>
		/// <para>Root snapshot(s) of the current snapshot tree.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		/// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public VirtualMachineSnapshot[] rootSnapshot { get { if (!session.CheckVersion("4.1")) throw new NotSupportedException(); ManagedObjectReference[] mors = GetProperty<ManagedObjectReference[]>("rootSnapshot"); if (mors == null) return null; VirtualMachineSnapshot[] ret = new VirtualMachineSnapshot[mors.Length]; for (int i = mors.Length - 1; i >= 0; i--) ret[i] = Construct<VirtualMachineSnapshot>(mors[i], session); return ret;} }

		/// <summary>Basic information about the virtual machine.</summary>
		/// <remarks>
		/// <para>Conditionally required: Initially this summary will be unset until the virtual machine has been created and becomes available for use. Thereafter this property will always be available, possibly with partial information, when the virtual machine is in the disconnected or in the connected state.</para>
		/// </remarks>
		public VirtualMachineSummary summary { get { return GetProperty<VirtualMachineSummary>("summary"); } }

		/// <summary>Container class for virtual machine's storage information.</summary>
		/// <remarks>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		/// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public VirtualMachineStorageInfo storage { get { if (!session.CheckVersion("4.0")) throw new NotSupportedException(); return GetProperty<VirtualMachineStorageInfo>("storage"); } }

		/// <summary>VirtualMachine.snapshot</summary>
		/// <remarks>
		/// <para>Snapshots associated with this virtual machine.</para>
		/// </remarks>
		public VirtualMachineSnapshotInfo snapshot { get { return GetProperty<VirtualMachineSnapshotInfo>("snapshot"); } }

		/// <summary>Current runtime state of this entity and its resource usage.</summary>
		/// <remarks>
		/// <para>Conditionally required: Only for a registered virtual machine.</para>
		/// </remarks>
		public VirtualMachineRuntimeInfo runtime { get { return GetProperty<VirtualMachineRuntimeInfo>("runtime"); } }

		/// <summary>The networks that this entity uses.</summary>
		/// <remarks>
		/// <para>Conditionally required: The networks defined by the virtual machine.</para>
		/// </remarks>
		public Network[] network { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("network"); if (val == null) return null; Network[] ret = new Network[val.Length]; for (int i = val.Length - 1; i >= 0; i--) ret[i] = Construct<Network>(val[i], session); return ret; } }

		/// <summary>The per-vm resource allocation info.</summary>
		public ResourceConfigSpec resourceConfig { get { return GetProperty<ResourceConfigSpec>("resourceConfig"); } }

		/// <summary>The resource pool that this entity is a member of.</summary>
		/// <remarks>
		/// <para>This does not apply to templates. If null, the virtual machine is not a member of a resource pool.</para>
		/// </remarks>
		public ResourcePool resourcePool { get { ManagedObjectReference val = GetProperty<ManagedObjectReference>("resourcePool"); if (val != null) return Construct<ResourcePool>(val, session); return null; } }

		/// <summary>VirtualMachine.PowerOff_Task</summary>
		public Task PowerOff_Task() { return Construct<Task>(session.Invoke(s => s.PowerOffVM_Task(mor)), session); }
		/// <summary>This overload of PowerOff_Task waits for the task to complete. See <see cref="PowerOff_Task">the more general PowerOff_Task</see> for more details.</summary>
		public void PowerOff() { PowerOff_Task().Wait(); }

		/// <summary>The parent vApp of this entity, if set.</summary>
		public ManagedEntity parentVApp { get { ManagedObjectReference val = GetProperty<ManagedObjectReference>("parentVApp"); if (val != null) return Construct<ManagedEntity>(val, session); return null; } }

		/// <summary>The environment browser object that is associated with this virtual machine.</summary>
		/// <exception cref="Exception">Thrown if the required property was not set.</exception>
		public EnvironmentBrowser environmentBrowser { get { ManagedObjectReference val = GetProperty<ManagedObjectReference>("environmentBrowser"); if (val == null) throw new Exception("environmentBrowser not found"); if (val != null) return Construct<EnvironmentBrowser>(val, session); return null; } }

		/// <summary>VirtualMachine.ReconfigVM_Task</summary>
		/// <param name="spec">The configuration data to apply to the virtual machine.</param>
		public Task ReconfigVM_Task(VirtualMachineConfigSpec spec)
		{
			// A null spec is rejected on the client before any server call is made.
			if (spec == null) throw new ArgumentNullException("spec");
			return Construct<Task>(session.Invoke(x => x.ReconfigVM_Task(mor, spec)), session);
		}
		/// <summary>This overload of ReconfigVM_Task waits for the task to complete. See <see cref="ReconfigVM_Task">the more general ReconfigVM_Task</see> for more details.</summary>
		public void ReconfigVM(VirtualMachineConfigSpec spec) { ReconfigVM_Task(spec).Wait(); }

		/// <summary>VirtualMachine.RemoveAllSnapshots_Task</summary>
		/// <remarks>
		/// <para>Deletes the existing snapshots associated with this virtual machine</para>
		/// <para>Calling <see cref="VirtualMachine.RemoveAllSnapshots_Task()"/> is the same as calling this with consolidate set
		/// to <c>false</c>.</para>
		/// </remarks>
		public Task RemoveAllSnapshots_Task(bool consolidate)
		{
			// The consolidate flag is passed through unchanged. The parameterless overload always
			// sends false.
			return Construct<Task>(session.Invoke(x => x.RemoveAllSnapshots_Task(mor, consolidate)), session);
		}
		/// <summary>This overload of RemoveAllSnapshots_Task waits for the task to complete. See <see cref="RemoveAllSnapshots_Task">the more general RemoveAllSnapshots_Task</see> for more details.</summary>
		public void RemoveAllSnapshots(bool consolidate) { RemoveAllSnapshots_Task(consolidate).Wait(); }

		/// <summary>VirtualMachine.RemoveAllSnapshots_Task</summary>
		/// <remarks>
		/// <para>Deletes the existing snapshots associated with this virtual machine, with consolidate set to <c>false</c>.</para>
		/// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.</para>
		/// <para>In addition, this method may throw faults defined for <see cref="VimPortType.RemoveAllSnapshots_Task">VimPortType::RemoveAllSnapshots_Task </see></para>
		/// <para>Required privileges:<br/>VirtualMachine.State.RemoveSnapshot</para>
		/// </remarks>
		public Task RemoveAllSnapshots_Task() { return Construct<Task>(session.Invoke(x => x.RemoveAllSnapshots_Task(mor, false)), session); }
		/// <summary>This overload of RemoveAllSnapshots_Task waits for the task to complete. See <see cref="RemoveAllSnapshots_Task">the more general RemoveAllSnapshots_Task</see> for more details.</summary>
		public void RemoveAllSnapshots() { RemoveAllSnapshots_Task().Wait(); }

		/// <summary>VirtualMachine.PowerOn_Task</summary>
		public Task PowerOn_Task(HostSystem host) { return Construct<Task>(session.Invoke(s => s.PowerOnVM_Task(this, host)), session); }
		/// <summary>This overload of PowerOn_Task waits for the task to complete. See <see cref="PowerOn_Task">the more general PowerOn_Task</see> for more details.</summary>
		public void PowerOn(HostSystem host) { PowerOn_Task(host).Wait(); }

		/// <summary>Construct a VirtualMachine (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public VirtualMachine(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type VirtualMachine are accepted. A template or other entity
			// wrapped as a VM fails here.
			switch(mor.type)
			{
				case "VirtualMachine":
					/* ok */
					break;
				default:
					throw new InvalidCastException("VirtualMachine");
			}
		}
	}

    /// <summary>Represents the VirtualMachineSnapshot object.</summary>
    public class VirtualMachineSnapshot : ExtensibleManagedObject
    {
        /// <summary>VirtualMachineSnapshot.config</summary>
        /// <remarks>
        /// <para>Hardware and virtual machine option settings for this snapshot.</para>
        /// </remarks>
        public VirtualMachineConfigInfo config { get { return GetProperty<VirtualMachineConfigInfo>("config"); } }

        /// <summary>VirtualMachineSnapshot.childSnapshot</summary>
        /// <remarks>
        /// <para>Child snapshot(s) of this snapshot in the snapshot tree.</para>
        /// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
        public VirtualMachineSnapshot[] childSnapshot
        {
            get
            {
                // Child snapshots are read only on API 4.1 or later. Older sessions throw
                // NotSupportedException.
                if (!session.CheckVersion("4.1"))
                    throw new NotSupportedException();
                // A snapshot with no children returns null rather than an empty array, so callers
                // walking the tree must check for null.
                ManagedObjectReference[] mors = GetProperty<ManagedObjectReference[]>("childSnapshot");
                if (mors == null)
                    return null;
                VirtualMachineSnapshot[] ret = new VirtualMachineSnapshot[mors.Length];
                // The loop fills the array from the end but keeps server order, because each index
                // maps to the same index.
                for (int i = mors.Length - 1; i >= 0; i--)
                    ret[i] = Construct<VirtualMachineSnapshot>(mors[i], session);
                return ret;
            }
        }

        /// <summary>VirtualMachineSnapshot.vm</summary>
        /// <remarks>
        /// <para>The vm for this snapshot object.</para>
        /// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
        public VirtualMachine vm
        {
            get
            {
                // The vm property needs API 6.0 or later.
                if (!session.CheckVersion("6.0"))
                    throw new NotSupportedException();
                // A missing vm reference is handed to the constructor as null, with no null check
                // first.
                return Construct<VirtualMachine>(GetProperty<ManagedObjectReference>("vm"), session);
            }
        }

        /// <summary>VirtualMachineSnapshot.Remove_Task</summary>
        /// <remarks>
        /// <para>Remove this snapshot from the set of snapshots associated with its virtual machine.</para>
        /// <para>If <c>removeChildren</c> is specified, the tree of snapshots below this snapshot is removed as well.</para>
        /// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.<br/>The fault that may be set is one of the following.</para>
        ///		<list type="table">
        ///			<listheader><term>Fault name/class</term>	<description>Condition</description></listheader>
        ///			<item><term><c>InvalidState</c></term>
        ///				<description>The virtual machine is inaccessible or orphaned.</description>
        ///			</item>
        ///			<item><term><c>ManagedObjectNotFoundFault</c></term>
        ///				<description>Thrown if the snapshot object is not found.</description>
        ///			</item>
        ///			<item><term><c>FileFault</c></term>
        ///				<description>Thrown if there is any error on the host accessing the virtual machine files.</description>
        ///			</item>
        ///		</list>
        /// <para>Required privileges:<br/>VirtualMachine.State.RemoveSnapshot</para>
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if consolidate is false and the session's API version is below 6.0.</exception>
        public Task Remove_Task(bool removeChildren, bool consolidate)
        {
            // API 6.0 or later is treated as supporting the consolidate flag. Older sessions allow
            // only consolidate set to true.
            bool asynchronous_case = session.CheckVersion("6.0");
            // For example, removing with consolidate set to false on a 5.5 session throws
            // NotSupportedException before any call is made.
            if (!consolidate && !asynchronous_case)
                throw new NotSupportedException();
            // removeChildren is forwarded as given. When it is true, the snapshots below this one
            // are removed as well.
            return Construct<Task>(session.Invoke(s => s.RemoveSnapshot_Task(mor, removeChildren, consolidate)), session);
        }
        /// <summary>This overload of Remove_Task waits for the task to complete. See <see cref="Remove_Task">the more general Remove_Task</see> for more details.</summary>
        public void Remove(bool removeChildren, bool consolidate) { Remove_Task(removeChildren, consolidate).Wait(); }

        /// <summary>VirtualMachineSnapshot.RenameSnapshot</summary>
        /// <remarks>
        /// <para>Update the name and/or description of the specified snapshot.</para>
        /// <para>This method only changes the descriptive metadata for the snapshot.  It does not affect the disk or memory associated
        /// with the snapshot.</para>
        /// <para>Required privileges:<br/>VirtualMachine.State.RenameSnapshot</para>
        /// </remarks>
        /// <param name="name">The name to be set for the snapshot.</param>
        /// <param name="description">The description to be set for the snapshot.</param>
        /// <exception cref="NotSupportedException">Thrown if name and description are both null.</exception>
        public void Rename(String name, String description)
        {
            // At least one of name or description must be supplied. A null field is sent as null
            // to the server.
            if (name == null && description == null)
                throw new NotSupportedException();
            session.Invoke(x => x.RenameSnapshot(mor, name, description));
        }

        /// <summary>VirtualMachineSnapshot.RevertToSnapshot_Task</summary>
        /// <remarks>
        /// <para>Revert the virtual machine to this snapshot.</para>
        /// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.</para>
        /// <para>In addition, this method may throw faults defined for <see cref="VimPortType.RevertToSnapshot_Task">VimPortType::RevertToSnapshot_Task </see></para>
        /// <para>Required privileges (if a new host is specified):<br/>VirtualMachine.Interact.PowerOn</para>
        /// </remarks>
        /// <exception cref="NotSupportedException">Thrown if suppressPowerOn is requested and the session's API version is below 4.0.</exception>
        public Task Revert_Task(HostSystem host, bool suppressPowerOn)
        {
            // suppressPowerOn requires API 4.0 or later. When it is false, the call is allowed on
            // any version.
            bool v40 = session.CheckVersion("4.0");
            if (suppressPowerOn && !v40)
                throw new NotSupportedException();
            // A null host is sent as a null reference, so the server chooses the host.
            return Construct<Task>(session.Invoke(s => s.RevertToSnapshot_Task(mor, host == null ? null : host.mor, suppressPowerOn)), session);
        }
        /// <summary>This overload of Revert_Task waits for the task to complete. See <see cref="Revert_Task">the more general Revert_Task</see> for more details.</summary>
        public void Revert(HostSystem host, bool suppressPowerOn) { Revert_Task(host, suppressPowerOn).Wait(); }

        /// <summary>Construct a VirtualMachineSnapshot (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
        public VirtualMachineSnapshot(ManagedObjectReference mor, VmwareSession session)
            : base(mor, session)
        {
            // Only references of type VirtualMachineSnapshot are accepted. The snapshot properties
            // above construct through this check.
            switch (mor.type)
            {
                case "VirtualMachineSnapshot":
                    /* ok */
                    break;
                default:
                    throw new InvalidCastException("VirtualMachineSnapshot");
            }
        }
    }

    /// <summary>Represents the Alarm object.</summary>
	public class Alarm : ExtensibleManagedObject
	{
        /// <summary>Construct a Alarm (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public Alarm(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type Alarm are accepted.
			switch(mor.type)
			{
				case "Alarm":
					/* ok */
					break;
				default:
					throw new InvalidCastException("Alarm");
			}
		}
	}

    /// <summary>Represents the AlarmManager object.</summary>
	public class AlarmManager : ManagedObject
	{
        /// <summary>Construct a AlarmManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public AlarmManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type AlarmManager are accepted.
			switch(mor.type)
			{
				case "AlarmManager":
					/* ok */
					break;
				default:
					throw new InvalidCastException("AlarmManager");
			}
		}
	}

    /// <summary>Represents the AuthorizationManager object.</summary>
	public class AuthorizationManager : ManagedObject
	{
        /// <summary>Construct a AuthorizationManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public AuthorizationManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type AuthorizationManager are accepted.
			switch(mor.type)
			{
				case "AuthorizationManager":
					/* ok */
					break;
				default:
					throw new InvalidCastException("AuthorizationManager");
			}
		}
	}

    /// <summary>Represents the CertificateManager object.</summary>
	public class CertificateManager : ManagedObject
	{
        /// <summary>Construct a CertificateManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
        /// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public CertificateManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// This wrapper needs API 6.0 or later. The version check runs before the type check.
			if (!session.CheckVersion("6.0"))
				throw new NotSupportedException(string.Format("CertificateManager is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
			// Only references of type CertificateManager are accepted.
			switch(mor.type)
			{
				case "CertificateManager":
					/* ok */
					break;
				default:
					throw new InvalidCastException("CertificateManager");
			}
		}
	}

    /// <summary>Represents the ClusterComputeResource object.</summary>
	public class ClusterComputeResource : ComputeResource
	{
        /// <summary>Construct a ClusterComputeResource (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public ClusterComputeResource(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The base ComputeResource constructor runs first, so the reference must satisfy that
			// check and this exact type match.
			switch(mor.type)
			{
				case "ClusterComputeResource":
					/* ok */
					break;
				// A plain compute resource reference is rejected here even though the base class
				// accepts it.
				default:
					throw new InvalidCastException("ClusterComputeResource");
			}
		}
	}

    /// <summary>Represents the ClusterEVCManager object.</summary>
	public class ClusterEVCManager : ExtensibleManagedObject
	{
        /// <summary>Construct a ClusterEVCManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
        /// <exception cref="NotSupportedException">Thrown if this object is not supported in the API version used by the given session.</exception>
		public ClusterEVCManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// This wrapper needs API 6.0 or later, and an older session fails before the type is
			// inspected.
			if (!session.CheckVersion("6.0"))
				throw new NotSupportedException(string.Format("ClusterEVCManager is only supported for version >= 6.0. Session has version {0}.{1}", session.apiMajor, session.apiMinor));
			switch(mor.type)
			{
				// Only references of type ClusterEVCManager are accepted.
				case "ClusterEVCManager":
					/* ok */
					break;
				default:
					throw new InvalidCastException("ClusterEVCManager");
			}
		}
	}
}
