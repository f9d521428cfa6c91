using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>
	/// This marker class captures those objects for which custom data can be stored.
	/// This is useful for extending objects through provider extensions or add-ons.
	/// For example, this can be used to store extra information (such as VirtualCenter
	/// IDs) in virtual machines when creating skeleton virtual machines on other hosts
	/// or providers.
	/// </summary>
	public class ExtensibleManagedObject : ManagedObject
	{
		/// <summary>
		/// availableField and value pass null through unchecked.
		/// </summary>
		public CustomFieldDef[] availableField => GetProperty<CustomFieldDef[]>("availableField");

		public CustomFieldValue[] value => GetProperty<CustomFieldValue[]>("value");

		/// <summary>
		/// Whitelist of types allowed to carry custom fields; a type not listed throws
		/// InvalidCastException even if the server supports custom fields for it. Subclasses such
		/// as HostNetworkSystem rely on their type appearing here.
		/// </summary>
		public ExtensibleManagedObject(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			switch (mor.type)
			{
				case "ExtensibleManagedObject":
				case "Alarm":
				case "ClusterEVCManager":
				case "HostCpuSchedulerSystem":
				case "HostFirewallSystem":
				case "HostGraphicsManager":
				case "HostMemorySystem":
				case "HostNetworkSystem":
				case "HostPciPassthruSystem":
				case "HostServiceSystem":
				case "HostStorageSystem":
				case "HostVirtualNicManager":
				case "HostVMotionSystem":
				case "ManagedEntity":
				case "ComputeResource":
				case "ClusterComputeResource":
				case "Datacenter":
				case "Datastore":
				case "DistributedVirtualSwitch":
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
				case "ScheduledTask":
				case "Task":
				case "VirtualMachineSnapshot":
					break;
				default:
					throw new InvalidCastException("ExtensibleManagedObject");
			}
		}
	}
}
