using System;
using Vim25Api;

namespace Lannoto.Providers.Replication.Providers.Target.Vmware.vSphere
{
	/// <summary>Represents the VirtualDiskManager object.</summary>
	public class VirtualDiskManager : ManagedObject
	{
		/// <summary>VirtualDiskManager.ExtendVirtualDisk_Task</summary>
		/// <remarks>
		/// <para>This method extends a virtual disk to a larger capacity. The
		/// extended space is filled with zeroes.</para>
		/// <para>Unless an extension is performed using an external program, it is recommended
		/// that the virtual machine using the vmdk be powered off during the extension.</para>
		/// <para>The UUID of the virtual disk might change. Managed entities referring to the
		/// virtual disk, such as the VirtualMachine managed object, (and anything referring
		/// to the VirtualMachine managed object, such as its snapshots), might become invalid
		/// and the client should reload the managed entity.</para>
		/// <para>In the event of failure, a fault will be recorded in the <see cref="TaskInfo.error">TaskInfo.error</see> property. The fault that may be set is one of the following.</para>
		///		<list type="table">
		///			<listheader><term>Fault name/class</term>	<description>Condition</description></listheader>
		///			<item><term><see cref="FaultTypes.InvalidDatastore">InvalidDatastore</see></term>
		///			<description><para>Thrown if the datastore is not accessible or if it not mounted on the host.</para></description>
		///			</item>
		///			<item><term><see cref="FaultTypes.CannotDecryptVirtualDisk">CannotDecryptVirtualDisk</see></term>
		///			<description><para>Thrown if the virtual disk is encrypted and the cryptographic operation to decrypt
		///			the virtual disk has failed. This means that either the host does not have required extensions installed,
		///			or the host cannot decrypt the virtual disk because it does not have the required crypto keys.</para></description>
		///			</item>
		///		</list>
		/// <para>In addition to the faults listed above, this method may throw faults defined for <see cref="VimPortType.ExtendVirtualDisk_Task">VimPortType::ExtendVirtualDisk_Task</see>.</para>
		/// <para>Required Privileges on datastore:<br/>Datastore.AllocateSpace</para>
		/// </remarks>
		public Task ExtendVirtualDisk_Task(string name, Datacenter datacenter, long newCapacityInKB, bool eagerZero) { return Construct<Task>(session.Invoke(x => x.ExtendVirtualDisk_Task(mor, name, datacenter, newCapacityInKB, eagerZero)), session); }
		/// <summary>This overload of ExtendVirtualDisk_Task waits for the task to complete. See <see cref="ExtendVirtualDisk_Task">the more general ExtendVirtualDisk_Task</see> for more details.</summary>
		public void ExtendVirtualDisk(string name, Datacenter datacenter, long newCapacityInKB, bool eagerZero) { ExtendVirtualDisk_Task(name, datacenter, newCapacityInKB, eagerZero).Wait(); }

		/// <summary>Construct a VirtualDiskManager (not to be confused with <see cref="ManagedObject.Construct">ManagedObject.Construct</see>).</summary>
		public VirtualDiskManager(ManagedObjectReference mor, VmwareSession session) : base(mor, session)
		{
			// Only references of type VirtualDiskManager are accepted.
			switch(mor.type)
			{
				case "VirtualDiskManager":
					/* ok */
					break;
				// A wrong reference type is rejected at construction with an InvalidCastException.
				default:
					throw new InvalidCastException("VirtualDiskManager");
			}
		}
	}
}
