using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.ServiceModel;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the ManagedEntity object.</summary>
	public class ManagedEntity : ExtensibleManagedObject
	{
		/// <summary>ManagedEntity.alarmActionsEnabled</summary>
		/// <remarks>
		/// <para>Flag to indicate whether or not alarm actions are enabled for this entity.</para>
		/// <para>Conditionally required: This field may not be present for a managed entity type if its value is always false i.e. in all instances of its usage it can be inferred that alarm actions are always disabled and the field has the same default value.</para>
		/// <para>At present it is expected that this optimization is not being performed for any managed entity type. This declaration is included as preparation for the optimization if it is ever performed.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public bool? alarmActionsEnabled { get { return GetProperty<bool?>("alarmActionsEnabled"); } }

		/// <summary>ManagedEntity.configIssue</summary>
		/// <remarks>
		/// <para>A set of problems detected with this entity.</para>
		/// <para>This attribute requires privilege: System.Read</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Event[] configIssue { get { return GetProperty<Event[]>("configIssue"); } }

		/// <summary>ManagedEntity.configStatus</summary>
		/// <remarks>
		/// <para>ManagedEntity configuration status.</para>
		/// <para>This attribute requires privilege: System.Read</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public ManagedEntityStatus configStatus { get { ManagedEntityStatus? val = GetProperty<ManagedEntityStatus?>("configStatus"); if (val == null) throw new Exception("could not get config status"); return val.Value; } }

		/// <summary>ManagedEntity.customValue</summary>
		/// <remarks>
		/// <para>Custom field values.</para>
		/// <para>Conditionally required: customFieldsManager of the content in serviceInstance must be non-null.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public CustomFieldValue[] customValue { get { return GetProperty<CustomFieldValue[]>("customValue"); } }

		/// <summary>ManagedEntity.declaredAlarmState</summary>
		/// <remarks>
		/// <para>Set of alarm states defined directly on this managed entity.</para>
		/// <para>Conditionally required: This field may not be present for a managed entity type when it has no alarms on it. The property may not be consistently set across managed entities. It should be relied upon only when not null.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public AlarmState[] declaredAlarmState { get { return GetProperty<AlarmState[]>("declaredAlarmState"); } }

		/// <summary>ManagedEntity.disabledMethod</summary>
		/// <remarks>
		/// <para>Need to show disabled methods in Client UI, to make the Web client
		/// and VI Client consistent.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public String[] disabledMethod { get { return GetProperty<String[]>("disabledMethod"); } }

		/// <summary>ManagedEntity.effectiveRole</summary>
		/// <remarks>
		/// <para>Indicates the privileges that the current session has.</para>
		/// <para>Since this data object type has no properties that depend on the state of the inventory, no special privileges are required to read this property.</para>
		/// <para>If you have a session, you can inspect your privileges on the entity on which this property is defined. How exactly that is done depends on the language binding you use. Consult the language sdk on how to retrieve the privileges.  If your session has some privileges that are not enumerated in the RoleId enumeration, then the privileges may be retrieved from the <see cref="AuthorizationManager">AuthorizationManager</see> interface.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Int32[] effectiveRole { get { return GetProperty<Int32[]>("effectiveRole"); } }

		/// <summary>ManagedEntity.name</summary>
		/// <remarks>
		/// <para>The non-unique display name for this entity. This property can be changed to any non-empty string.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public String name { get { string val = GetProperty<string>("name"); if (val == null) throw new Exception("could not get name"); return val; } }

		/// <summary>ManagedEntity.overallStatus</summary>
		/// <remarks>
		/// <para>Overall alarm status for this entity, computed by the server.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public ManagedEntityStatus overallStatus { get { ManagedEntityStatus? val = GetProperty<ManagedEntityStatus?>("overallStatus"); if (val == null) throw new Exception("could not get overall status"); return val.Value; } }

		/// <summary>ManagedEntity.parent</summary>
		/// <remarks>
		/// <para>Reference to the parent of this entity, may be a datacenter, cluster, resource pool, datastore pod or host folder.</para>
		/// <para>Conditionally required: It is required if navigation from child to parent entity is relevant i.e. when the entity has logical containment hierarchy.</para>
		/// <para>Required privilege: System.View for the parent if the child is visible (has System.View)</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public ManagedEntity parent { get { ManagedObjectReference val = GetProperty<ManagedObjectReference>("parent"); if (val == null) return null; return Construct<ManagedEntity>(val, session); } }

		/// <summary>ManagedEntity.permission</summary>
		/// <remarks>
		/// <para>Indicates the set of permissions defined for this entity.</para>
		/// <para>Conditionally required: The field may not be set for inaccessible entities. The field may not be applicable in some environments like transient vcenters.</para>
		/// <para>Required privilege: System.Read</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Permission[] permission { get { return GetProperty<Permission[]>("permission"); } }

		/// <summary>ManagedEntity.recentTask</summary>
		/// <remarks>
		/// <para>History of 5 of the most recent tasks affecting this entity.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Task[] recentTask { get { ManagedObjectReference[] val = GetProperty<ManagedObjectReference[]>("recentTask"); if (val == null) return null; return val.Select(x => Construct<Task>(x, session)).ToArray(); } }

		/// <summary>ManagedEntity.tag</summary>
		/// <remarks>
		/// <para>Set of tags for a managed entity</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public Tag[] tag { get { return GetProperty<Tag[]>("tag"); } }

		/// <summary>ManagedEntity.triggeredAlarmState</summary>
		/// <remarks>
		/// <para>Set of alarm states for alarms triggered on this entity or any of its descendants.</para>
		/// <para>Conditionally required: Is set if alarm actions are enabled, the effects of which may be visible if this alarm is triggered.</para>
		/// <para>This may be included as part of the <see cref="PropertyCollector.RetrieveProperties"/>, <see cref="PropertyCollector.CreateFilter"/>, <see cref="PropertyCollector.RetrievePropertiesEx"/>, <see cref="PropertyFilter.propSet"/> or <see cref="PropertyCollector.WaitForUpdatesEx"/>.</para>
		/// </remarks>
		public AlarmState[] triggeredAlarmState { get { return GetProperty<AlarmState[]>("triggeredAlarmState"); } }

		/// <summary>ManagedEntity.Destroy_Task</summary>
		/// <remarks>
		/// <para>Destroy the managed entity.</para>
		/// <para>This method is functional when the referenced item is a <see cref="Datacenter">Datacenter</see>, <see cref="Datastore">Datastore</see>, <see cref="DistributedVirtualSwitch">DistributedVirtualSwitch</see>, <see cref="Folder">Folder</see>, <see cref="HostSystem">HostSystem</see>, <see cref="DistributedVirtualPortgroup">DistributedVirtualPortgroup</see>, <see cref="ResourcePool">ResourcePool</see>, <see cref="VirtualApp">VirtualApp</see>, or <see cref="VirtualMachine">VirtualMachine</see>. Although the referenced item can be of <see cref="ResourcePool">ResourcePool</see> type, the <see cref="ResourcePool.Destroy_Task">ResourcePool.Destroy_Task</see> method should be used instead.</para>
		/// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.<br/>The fault that may be set is one of the following.</para>
		///		<list type="table">
		///			<listheader><term>Fault name/class</term>	<description>Condition</description></listheader>
		///			<item><term><c>InvalidState</c></term>
		///				<description>The operation is not allowed in the current state.</description>
		///			</item>
		///		</list>
		/// <para>In addition to the faults listed above, this method may throw faults defined for <see cref="VimPortType.Destroy_Task">VimPortType::Destroy_Task </see></para>
		/// <para>In the case of a virtual machine whose parent is a vApp, the virtual machine should be removed from the vApp using the <see cref="VirtualApp.DestroyChildren_Task"/> API.</para>
		/// <para>This operation on a datacenter will delete all managed entities within the datacenter, including the default ones. This also implies that the hosts within that datacenter are disconnected from VirtualCenter.</para>
		/// <para>The destroy method for a folder is allowed only when the user has the required privilege for deleting entities in the entire sub-tree containing the child entities under the folder.</para>
		/// <para>Required Privileges (when the operation is performed directly on a standalone host):<br/>System.View<br/>Host.Local.DeleteVM</para>
		/// </remarks>
		public Task Destroy_Task() { return Construct<Task>(session.Invoke(x => x.Destroy_Task(mor)), session); }
		/// <summary>This overload of Destroy_Task waits for the task to complete. See <see cref="Destroy_Task">the more general Destroy_Task</see> for more details.</summary>
		public void Destroy() { Destroy_Task().Wait();  }

		/// <summary>ManagedEntity.Reload</summary>
		/// <remarks>
		/// <para>Reload the entity state. From a user interface perspective, it's useful
		/// to explicitly refresh an entity because inventory item names
		/// can change dynamically. Also, other miscellaneous state such as
		/// capacity and virtual machine power state are subject to dynamic change
		/// without notification. If the client fails to load an entity that
		/// it knows exists, it should attempt a <see cref="Reload">Reload</see> before assuming the entity has
		/// been deleted.</para>
		/// <para>this method may also throw faults defined for <see cref="VimPortType.Reload">VimPortType::Reload </see></para>
		/// </remarks>
		public void Reload() { session.Invoke(x => x.Reload(mor)); }

		/// <summary>ManagedEntity.Rename_Task</summary>
		/// <remarks>
		/// <para>Update the name property of the specified managed entity. The new name is used to determine the path of this entity starting from the parent entity. This method is functional when the referenced item is a <see cref="Datacenter">Datacenter</see>, <see cref="Datastore">Datastore</see>, <see cref="DistributedVirtualSwitch">DistributedVirtualSwitch</see>, <see cref="Folder">Folder</see>, <see cref="HostSystem">HostSystem</see>, <see cref="DistributedVirtualPortgroup">DistributedVirtualPortgroup</see>, <see cref="ResourcePool">ResourcePool</see>, <see cref="VirtualApp">VirtualApp</see>, or <see cref="VirtualMachine">VirtualMachine</see>. Once renamed, the entity's previous name is eligible for immediate re-use by other managed entities within the parent folder.</para>
		/// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property.<br/>The fault that may be set is one of the following.</para>
		///		<list type="table">
		///			<listheader><term>Fault name/class</term>	<description>Condition</description></listheader>
		///			<item><term><c>DuplicateName</c></term>
		///				<description>Thrown if an entity with the same name already exists in the parent folder.</description>
		///			</item>
		///			<item><term><c>InvalidName</c></term>
		///				<description>Thrown if newName is not valid.</description>
		///			</item>
		///			<item><term><c>InvalidState</c></term>
		///				<description>Thrown if the entity is managed by a ContainerView. The <see cref="InvalidState.reason">InvalidState.reason</see> will be set to <c>ContainerViewInUse</c>.</description>
		///			</item>
		///		</list>
		/// <para>In addition to the faults listed above, this method may throw faults defined for <see cref="VimPortType.Rename_Task">VimPortType::Rename_Task </see></para>
		/// <para>Required privilege: System.Rename</para>
		/// <para>A "%" in the name is escaped as "%25" before it is sent.</para>
		/// </remarks>
		public Task Rename_Task(string name) { return Construct<Task>(session.Invoke(x => x.Rename_Task(mor, name.Replace("%", "%25"))), session); }
		/// <summary>This overload of Rename_Task waits for the task to complete. See <see cref="Rename_Task">the more general Rename_Task</see> for more details.</summary>
		public void Rename(string name) { Rename_Task(name).Wait(); }

		/// <summary>Construct a ManagedEntity (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public ManagedEntity(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// The wrapper accepts only managed object types that the platform treats as managed
			// entities, so a wrapper is never bound to a reference of an unrelated type. Subclass
			// constructors run this check first and then narrow it further, so any type a subclass
			// accepts must also appear here.
			switch(mor.type)
			{
				// The base type name is accepted as well, so a reference that was typed
				// generically can still be wrapped.
				case "ManagedEntity":
				case "ComputeResource":
				case "ClusterComputeResource":
				case "Datacenter":
				case "Datastore":
				case "DistributedVirtualSwitch":
				// The VMware-specific switch type is listed next to the generic one because the
				// server reports the concrete subtype in the reference.
				case "VmwareDistributedVirtualSwitch":
				case "Folder":
				case "StoragePod":
				case "HostSystem":
				case "Network":
				case "DistributedVirtualPortgroup":
				case "OpaqueNetwork":
				case "ResourcePool":
				case "VirtualApp":
				case "VirtualMachine":
					/* ok */
					break;
				// An unlisted type fails at construction time with an InvalidCastException named
				// after this class. This matches the behaviour of a failed cast between wrapper
				// types.
				default:
					throw new InvalidCastException("ManagedEntity");
			}
		}
	}
}
